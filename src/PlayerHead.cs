using UnityEngine;

namespace FMActionLink.Kits;

/// <summary>
/// Meshes, textures, eye placement and colours for drawing a player's head.
/// </summary>
internal sealed class PlayerHead
{
    public long Id;
    public Mesh? Face, Hair, Eye;
    public Texture2D? FaceTexture, HairTexture, EyeTexture;
    public Vector3 LeftEye, RightEye;
    /// <summary>
    /// Eye scale defaults to 1 and hair to white; Skin starts transparent black.
    /// </summary>
    public float EyeScale = 1f;
    public Color Skin, HairColour = Color.white;
}
