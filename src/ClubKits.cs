using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SI.Translation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Image = UnityEngine.UIElements.Image;
using Object = UnityEngine.Object;

namespace FMActionLink.Kits
{
    /// The club details card in Team Management shows three kit pictures, Home, Away and
    /// Third, side by side. While the card is shown we paint each one from a live model
    /// of that kit rendered on a RenderTexture and swap the picture for that texture.
    /// When the card goes, when there is no kit, or when anything is missing, the game's
    /// own picture comes back.
    public partial class ClubKits : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop needs this pointer constructor so the runtime can wrap the native object
        /// behind this component.
        /// </summary>
        public ClubKits(IntPtr pointer) : base(pointer) { }

        /// A model, not a mockup: the very file the game wears, re-fitted to the
        /// shirt the card shows.
        private readonly KitStudio studio = new KitStudio();

        private sealed class Slot
        {
            public VisualElement Element; public Image Image;
            public RenderTexture Target; public Texture2D Kit;
        }

        private readonly List<Slot> slots = new List<Slot>();
        private readonly List<Slot> brokenSlots = new List<Slot>();
        private const string KitsBoxName = "kits";

        /// The element under whose rectangle the club code is drawn.
        private const string TileClass = "anchor-aboutclub";

        /// The element that draws the shirt picture in the card's own markup.
        private const string ShirtClass = "kits-t-shirt";

        /// The ASF card's heading, which carries the kits.
        private const string AsfCardName = "kits frame";

        /// <summary>
        /// SlotNames, AsfSlotTextNames and Kinds line up by index: 0 Home, 1 Away, 2 Third.
        /// </summary>
        private static readonly string[] SlotNames = { "Home", "Away", "Third" };

        private static readonly string[] AsfSlotTextNames = { "HomeText", "AwayText", "ThirdText" };

        private static readonly string[] Kinds = { "home", "away", "third" };

        private static readonly string[] AllKinds = { "home", "away", "third", "gk_home", "gk_away", "gk_third" };
        private const float StartAfterSeconds = 5.0f,
            SwayDegrees = 25f,
            SwaySeconds = 6f;

        /// Pictures go to textures at least this long on their longer side.
        private const int SmallestSide = 320;

        /// The texture's longer side asks for twice the room the picture is laid out at.
        private const float PixelsPerLayoutUnit = 2.0f;

        /// The room's limit. A picture's card may be smaller; the texture is sized
        /// by what the picture will be seen at, not by the card.
        private const int LargestSide = 1024;

        /// Steps from the children we measured up to the card, to the tile.
        private const int MaxLevelsUp = 10;

        private const float MinPictureSide = 30f;       // a shirt picture is tens of units square

        private const float CardBadgeScale = 1.2f;

        /// <summary>
        /// Keyed by the picture element's pointer. The values are the game's own textures to put
        /// back.
        /// </summary>
        private readonly Dictionary<IntPtr, Texture> gameImages = new Dictionary<IntPtr, Texture>();
        private readonly HashSet<IntPtr> ourTextures = new HashSet<IntPtr>();

        /// <summary>Remember the image this element shows before we replace it.</summary>
        private void RememberGameImage(VisualElement element)
        {
            var image = element.TryCast<Image>()?.image;
            // Our own render texture must never be stored as the game's image, or a later restore
            // would put ours back.
            if (image != null && !ourTextures.Contains(image.Pointer))
                gameImages[element.Pointer] = image;
        }
        private long gameImagesClub = -1;

        /// <summary>True when the element and every one of its ancestors are drawn.</summary>
        private static bool IsShown(VisualElement e)
        {
            if (e.panel == null)
                return false;
            // This walks hierarchy parents so that ancestors outside the logical tree are checked
            // too.
            for (var anc = e; anc != null; anc = anc.hierarchy.parent)
            {
                var style = anc.resolvedStyle;
                if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Zero stands for "no element", so the result can be compared with stored pointers such as
        /// tilePointer.
        /// </summary>
        private static IntPtr PointerOf(VisualElement e)
        {
            if (e == null)
                return IntPtr.Zero;
            return e.Pointer;
        }

        private Button openButton;
        private Button modelButton;
        private VisualElement officialBadge;
        private VisualElement currentRoot;
        private KitViewer viewer;
        private Label noticeLabel;

        private long club = -1;
        private StudioLook look = new StudioLook();

        private bool started;
        private bool structureLogged;
        private bool missingLogged;
        private bool waitingForLayout;
        private const int MaxLayoutRetries = 20;
        private int layoutRetries;
        private string lastReport;
        private float nextScan;
        private IntPtr tilePointer;
        private IntPtr blockPointer;
        private bool blockStructureLogged;
        private int gameKitsRevision;
        private int kitIndexRevision;
        private float nextLookCheck;

        private const float ModelButtonHeight = 18f;

        private const float OpenButtonSize = 24f;

        private static readonly Color ButtonIdle = new Color(1f, 1f, 1f, 0.06f);
        private static readonly Color ButtonHover = new Color(1f, 1f, 1f, 0.16f);

        private void Update()
        {
            try
            {
                // This runs once, on the first frame after 5 s of unscaled time. The index builds
                // off the main thread, and its result arrives through KitIndex.Revision below.
                if (!started && Time.unscaledTime > StartAfterSeconds)
                {
                    started = true;
                    GameFolders.Resolve();
                    Task.Run(() => KitIndex.Build());
                    studio.Begin();
                }
                studio.Tick();
                GameKits.Tick();
                // Settings are read at most once a second.
                if (studio.State == KitStudio.Stage.Ready && Time.unscaledTime >= nextLookCheck)
                {
                    nextLookCheck = Time.unscaledTime + 1f;
                    var changed = StudioLook.ReadIfChanged();
                    if (changed != null)
                    {
                        var rescan = changed.CardKits3D != look.CardKits3D || changed.Skin != look.Skin;
                        // A new skin has a different tree, so both structure logs are allowed to
                        // run again.
                        if (changed.Skin != look.Skin)
                            structureLogged = blockStructureLogged = false;
                        look = changed;
                        studio.Apply(look);
                        if (rescan)
                        {
                            // -1 is the "no club" value, since only positive ids count. Together
                            // with nextScan = 0 this forces a fresh scan on this frame.
                            club = -1;
                            nextScan = 0f;
                        }
                    }
                }
                if (KitIndex.Revision != kitIndexRevision)
                {
                    kitIndexRevision = KitIndex.Revision;
                    club = -1;
                    nextScan = 0f;
                }
                if (GameKits.Revision != gameKitsRevision)
                {
                    gameKitsRevision = GameKits.Revision;
                    club = -1;
                    nextScan = 0f;
                }
                // A picture without a size allows one more try per frame, while layoutRetries
                // stays under 20. After that it only logs.
                if (waitingForLayout)
                {
                    waitingForLayout = false;
                    if (layoutRetries < MaxLayoutRetries)
                        club = -1;
                    else
                        KitsPlugin.Logger.LogInfo("[Kits] a kit picture never got a size: its 2D stays");
                }
                if (Time.unscaledTime >= nextScan)
                {
                    nextScan = Time.unscaledTime + 0.5f;
                    Scan();
                }
                ClubFace.Tick();
                LiveConsole.Tick();
                // A head is only fitted while the viewer is open and player heads are installed. A
                // missing or non-positive face id gives no head.
                if (club > 0 && studio.State == KitStudio.Stage.Ready
                    && (viewer?.IsOpen ?? false) && PlayerHeads.Installed)
                {
                    var face = ClubFace.Get(club);
                    studio.UseHead(face is long faceId && faceId > 0 ? PlayerHeads.Get(faceId) : null);
                }
                Sway();
                // The viewer is created once, on first use, around the same studio.
                if (viewer == null)
                    viewer = new KitViewer(studio);
                viewer.Tick();
                if (openButton?.panel != null)
                    openButton.style.backgroundColor = MouseOver(openButton) ? ButtonHover : ButtonIdle;
                if (modelButton?.panel != null)
                    modelButton.style.backgroundColor = MouseOver(modelButton) ? ButtonHover : ButtonIdle;
                ShowUpdateNotice();
            }
            catch (Exception e)
            {
                KitsPlugin.Logger.LogError("[Kits] " + e);
            }
        }

        private const float AsfDrawsPerSecond = 20.0f;

        /// Where the 2D card's own clock has got to, in seconds, counted up from
        /// the first time it draws.
        private float steppedClock;
        private float nextSteppedDraw;

        private bool StepsMotion => look.Skin == "asf";

        private float CardClock => StepsMotion ? steppedClock : Time.unscaledTime;

        private float CardAngle()
        {
            if (!look.CardSpin)
                return SwayDegrees * Mathf.Sin(CardClock * 2f * Mathf.PI / SwaySeconds);
            // Max keeps a zero or negative setting from dividing by zero. With an 8 s period and a
            // clock of 10 s the angle is 360 × 2 / 8 = 90°.
            var period = Mathf.Max(1f, look.CardSpinSeconds);
            return 360f * (CardClock % period) / period;
        }

        private bool Sway()
        {
            if (slots.Count == 0 || studio.State != KitStudio.Stage.Ready)
                return false;
            // The ASF skin advances its clock by a fixed 0.05 s per draw instead of real elapsed
            // time. A long frame then slows the motion rather than making it jump. Between draws
            // nothing is rendered and this returns false.
            if (StepsMotion)
            {
                // The ASF card's clock, stepped at the rate above.
                if (Time.unscaledTime < nextSteppedDraw)
                    return false;
                nextSteppedDraw = Time.unscaledTime + 1f / AsfDrawsPerSecond;
                steppedClock += 1f / AsfDrawsPerSecond;
            }
            var angle = CardAngle();
            // Broken slots are collected and removed after the loop, because removing from a list
            // while enumerating it throws.
            brokenSlots.Clear();
            foreach (var slot in slots)
            {
                // A hidden slot keeps its texture and is simply not drawn this time.
                if (!IsShown(slot.Element))
                    continue;
                if (!studio.Render(slot.Kit, slot.Target, angle, CardView, 1f, default(Vector2),
                        look.CardModel == CardModel.Original))
                    brokenSlots.Add(slot);
                else
                    slot.Element.MarkDirtyRepaint();
            }
            foreach (var slot in brokenSlots)
            {
                GiveBack(slot);
                slots.Remove(slot);
            }
            return true;
        }

        private void GiveBack(Slot slot)
        {
            // The picture is restored before the texture is destroyed, so the element never points
            // at a destroyed texture.
            Restore(slot);
            // The pointer is read and dropped from our set before the destroy, while the object is
            // still valid.
            ourTextures.Remove(slot.Target.Pointer);
            RenderTextures.SafeDestroy(slot.Target);
            KitsPlugin.Logger.LogWarning("[Kits] 3D kit given up: the game's own 2D picture is back");
        }

        private void RefreshModelText()
        {
            if (modelButton == null)
                return;
            var words = Texts.ModelWords;
            // Any model other than these two shows "eKit".
            var text = look.CardModel switch
            {
                CardModel.Original => words.Original,
                CardModel.Mannequin => words.Mannequin,
                _ => "eKit"
            };
            if (modelButton.text != text)
                modelButton.text = text;
        }

        private StudioView CardView =>
            look.CardModel == CardModel.Mannequin ? StudioView.MannequinShirt : StudioView.Shirt;

        /// One of the game's own kit pictures, as opposed to one of our files.
        internal static bool IsOfficial(long clubId, string kind) =>
            KitIndex.Find(clubId, kind) == null && GameKits.Has(clubId, kind);

        /// <summary>Whether the mouse is over the element, position through the
        /// panel's own mapping.</summary>
        private static bool MouseOver(VisualElement e)
        {
            var m = Mouse.current;
            if (m == null || e?.panel == null)
                return false;
            var p = m.position.ReadValue();
            // Input System positions count y from the bottom of the screen, while the panel
            // mapping expects it from the top.
            var local = RuntimePanelUtils.ScreenToPanel(e.panel,
                new Vector2(p.x, Screen.height - p.y));
            return e.worldBound.Contains(local);
        }

        /// <summary>
        /// This matches a bracketed label of 1–8 letters, an ASCII or full-width colon and digits.
        /// For example, "(ID: 4512)" gives 4512.
        /// </summary>
        private static readonly Regex IdText
            = new Regex(@"\(\s*[^\W\d_]{1,8}\s*[:：]\s*(\d+)\s*\)");

        /// <summary>
        /// This accepts /, \, _ or - after "team". For example, "kits/team-77/home" gives 77.
        /// </summary>
        private static readonly Regex TeamInAddress
            = new Regex(@"team[/\\_-](\d+)", RegexOptions.IgnoreCase);

        // A bare number of at least two digits; years and single-digit indexes are
        // not identifiers. Only used when the address names no team.
        private static readonly Regex AnyLongNumber = new Regex(@"(\d{2,})");

        private static string loggedAddress;

        private static long? ReadId(VisualElement root)
        {
            foreach (var element in Descendants(root))
            {
                var text = element.TryCast<TextElement>()?.text;
                if (text == null)
                    continue;
                var match = IdText.Match(text);
                if (match.Success && long.TryParse(match.Groups[1].Value, out var id))
                    return id;
            }
            return null;
        }

        private static long? IdFromPictures(List<VisualElement> pictures)
        {
            foreach (var picture in pictures)
            {
                string address;
                // The cast or field read can throw. That is treated as a picture with no address.
                try { address = picture?.TryCast<SI.UI.Image>()?.m_imageAddressableID; }
                catch { address = null; }
                if (string.IsNullOrEmpty(address))
                    continue;
                // Each address is logged only when it changes, since scans run twice a second.
                if (address != loggedAddress)
                {
                    loggedAddress = address;
                    KitsPlugin.Logger.LogInfo($"[Kits] 2D kit picture address: '{address}'");
                }
                var match = TeamInAddress.Match(address);
                if (!match.Success)
                    match = AnyLongNumber.Match(address);
                if (match.Success && long.TryParse(match.Groups[1].Value, out var id))
                    return id;
            }
            return null;
        }

        /// <summary>
        /// Three nulls, one per slot.
        /// </summary>
        private static readonly VisualElement[] NoPictures = new VisualElement[3];

        /// One picture's rectangle, or nothing if the game has not decided it yet.
        private static bool HasPicture(VisualElement e)
        {
            var layout = e.layout;
            // Width is NaN before the first layout pass. Anything under 30 units is taken as not
            // laid out yet.
            if (float.IsNaN(layout.width) || layout.width < MinPictureSide || layout.height < MinPictureSide)
                return false;
            var image = e.TryCast<Image>();
            if (image != null && (image.image != null || image.sprite != null || image.vectorImage != null))
                return true;
            try
            {
                var bg = e.resolvedStyle.backgroundImage;
                return bg.texture != null || bg.sprite != null || bg.renderTexture != null || bg.vectorImage != null;
            }
            catch
            {
                return false;   // no resolved style this frame; try again next scan
            }
        }

        /// <summary>Is this still the texture we gave the card, on a picture that is
        /// still there? If something replaced the picture behind our back, leave it:
        /// forcing ours back is how a card came to span the whole menu.</summary>
        private static bool StillOurs(Slot slot)
        {
            if (slot.Element.panel == null)
                return false;                         // hidden for a moment is fine; gone for good is not
            if (!RenderTextures.IsAlive(slot.Target))
                return false;                         // destroyed out from under us
            // A null current pointer never equals the target, so it counts as not ours.
            IntPtr? current;
            if (slot.Image != null)
                current = slot.Image.image?.Pointer;
            else
                current = slot.Element.resolvedStyle.backgroundImage.renderTexture?.Pointer;
            return current == slot.Target.Pointer;
        }

        private void OpenViewer()
        {
            if (club > 0 && currentRoot != null)
            {
                // This is set before Open, so the viewer starts with the same model choice as the
                // card.
                studio.ViewerOriginal = look.CardModel == CardModel.Original;
                viewer?.Open(currentRoot, club, "home");
            }
        }

        private bool HasKit(string kind) =>
            KitIndex.Find(club, kind) != null || GameKits.Has(club, kind);

        private bool IsOfficialKit(string kind) => IsOfficial(club, kind);

        private void NextCardModel()
        {
            // This wraps from the last value back to the first. It relies on the enum values
            // running 0, 1, 2… without gaps.
            look.CardModel = (CardModel)(((int)look.CardModel + 1) % Enum.GetValues(typeof(CardModel)).Length);
            StudioLook.Save("cardModel", StudioLook.Name(look.CardModel));
            KitsPlugin.Logger.LogInfo($"[Kits] card model: {StudioLook.Name(look.CardModel)}");
            RefreshModelText();
        }

        private void ShowUpdateNotice()
        {
            if (noticeLabel?.panel == null)
                return;
            string text = null;
            if (FMActionLink.Updater.PluginAutoUpdater.InstalledPendingRestart != null)
            {
                string lang;
                // The language read can throw. A null language is passed on instead.
                try { lang = TranslationManager.CurrentLanguage; } catch { lang = null; }
                text = FMActionLink.Updater.PluginAutoUpdater.RestartNotice(lang, false);
            }
            if (text != null && noticeLabel.text != text)
                noticeLabel.text = text;
            // The notice stays hidden unless an installed update is waiting for a restart.
            noticeLabel.style.display = text != null ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>The title element inside the tile, used to read out which card this is.</summary>
        private static VisualElement CardTitle(VisualElement tile, List<VisualElement> shirts)
        {
            // A text below the top of the pictures is not the card's title.
            var lowest = shirts.Min(p => p.worldBound.yMin);
            VisualElement best = null;
            foreach (var element in Descendants(tile))
            {
                var text = element.TryCast<TextElement>();
                if (text != null && !string.IsNullOrWhiteSpace(text.text)
                    && element.panel != null)
                {
                    var bound = element.worldBound;
                    // Zero-height texts and texts reaching below the top of the highest picture
                    // are skipped.
                    if (bound.height < 1f || bound.yMax > lowest)
                        continue;
                    // The top one.
                    if (best == null || bound.yMin < best.worldBound.yMin)
                        best = element;
                }
            }
            return best;
        }

        private static void LogTree(VisualElement tile, string skin)
        {
            KitsPlugin.Logger.LogInfo(
                $"[Kits] ===== card with the kits (skin {skin}) =====");
            int up = 0;
            // At most six ancestors are logged.
            for (var anc = tile.hierarchy.parent;
                anc != null && up < 6; anc = anc.hierarchy.parent, up++)
            {
                KitsPlugin.Logger.LogInfo($"[Kits] above {up + 1}: {Describe(anc)}");
            }

            int lines = 0;
            void Walk(VisualElement elem, int depth)
            {
                // Depth 9 and 150 lines bound the log size.
                if (depth > 9 || lines >= 150)
                    return;
                lines++;
                KitsPlugin.Logger.LogInfo(
                    $"[Kits] {new string(' ', depth * 2)}{Describe(elem)}");
                var h = elem.hierarchy;
                for (int i = 0; i < h.childCount; i++)
                    Walk(h.ElementAt(i), depth + 1);
            }
            Walk(tile, 0);
            KitsPlugin.Logger.LogInfo("[Kits] ===== end =====");
        }

        private static string Describe(VisualElement e)
        {
            var sb = new StringBuilder(e.GetIl2CppType().Name);
            if (!string.IsNullOrEmpty(e.name))
                sb.Append(" #").Append(e.name);
            try
            {
                var classes = e.GetClasses().TryCast<Il2CppSystem.Collections.Generic.List<string>>();
                if (classes != null)
                    for (int i = 0; i < classes.Count; i++)
                        sb.Append(" .").Append(classes[i]);
            }
            catch { }
            var r = e.layout;
            sb.Append($" [{r.width:0}x{r.height:0}]");

            var text = e.TryCast<TextElement>()?.text;
            if (!string.IsNullOrEmpty(text))
                sb.Append(" \"")
                    .Append(text.Length > 30 ? text.Substring(0, 30) : text)
                    .Append('"');

            // What actually draws it: the background image, or the image element,
            // together with the texture's name and size.
            try
            {
                var bg = e.resolvedStyle.backgroundImage;
                if (bg.texture != null)
                    sb.Append(" bg-texture=").Append(bg.texture.name)
                        .Append($" {bg.texture.width}x{bg.texture.height}");
                if (bg.sprite != null)
                    sb.Append(" bg-sprite=").Append(bg.sprite.name);
                if (bg.renderTexture != null)
                    sb.Append(" bg-rendertexture=").Append(bg.renderTexture.name);
                if (bg.vectorImage != null)
                    sb.Append(" bg-vector");
            }
            catch { }
            var image = e.TryCast<Image>();
            if (image?.image != null)
                sb.Append(" image=").Append(image.image.name);
            return sb.ToString();
        }

        private static IEnumerable<VisualElement> Descendants(VisualElement root)
        {
            // This uses an explicit stack instead of recursion. Children are pushed in order, so
            // siblings come out last to first. ReadId and FindNamed return the first match in that
            // order.
            var stack = new Stack<VisualElement>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                yield return e;
                var h = e.hierarchy;
                for (int i = 0; i < h.childCount; i++)
                    stack.Push(h.ElementAt(i));
            }
        }

        /// <summary>The card's own box (named "kits") that holds the three pictures, told
        /// apart by the child carrying the word "Home".</summary>
        private static (VisualElement box, List<VisualElement> pictures) FindCard(VisualElement root)
        {
            VisualElement box = null;
            foreach (var e in Descendants(root))
            {
                // An element named "kits" counts only if it has a direct child named "Home".
                if (e.name == KitsBoxName && HasChildNamed(e, SlotNames[0]))
                {
                    box = e;
                    break;
                }
            }
            if (box == null)
                return (null, null);

            // The three picture elements, in Home/Away/Third order, each one the shirt
            // element inside its own slot.
            var pictures = new List<VisualElement>();
            foreach (var slotName in SlotNames)
            {
                VisualElement slot = null;
                VisualElement shirt = null;
                // There is no break, so if several children share the slot name, the last one
                // wins.
                for (int i = 0; i < box.hierarchy.childCount; i++)
                {
                    if (box.hierarchy.ElementAt(i).name == slotName)
                        slot = box.hierarchy.ElementAt(i);
                }
                if (slot != null)
                {
                    foreach (var d in Descendants(slot))
                        if (HasClass(d, ShirtClass)) { shirt = d; break; }
                }
                // A null is added when the slot or its shirt is missing. The list therefore always
                // holds three entries in Home/Away/Third order.
                pictures.Add(shirt);
            }

            // The tile that carries the club-details anchor and the club's code.
            VisualElement tile = box.hierarchy.parent;
            for (int up = 0; tile != null && up < MaxLevelsUp; up++, tile = tile.hierarchy.parent)
            {
                if (HasClass(tile, TileClass))
                    break;
            }
            // This is reached when the parent chain ends, or the levels run out, before a tile is found.
            if (tile == null || !HasClass(tile, TileClass))
                return (null, null);

            // The first item returned is the tile, not the "kits" box.
            return (tile, pictures);
        }

        private static VisualElement FindNamed(VisualElement root, string name)
        {
            foreach (var e in Descendants(root))
            {
                if (e.name == name)
                    return e;
            }
            return null;
        }

        private static bool HasChildNamed(VisualElement e, string name)
        {
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                if (e.hierarchy.ElementAt(i).name == name)
                    return true;
            }
            return false;
        }

        private static bool HasClass(VisualElement e, string className)
        {
            try
            {
                var classes = e.GetClasses().TryCast<Il2CppSystem.Collections.Generic.List<string>>();
                if (classes != null)
                {
                    for (int i = 0; i < classes.Count; i++)
                        if (classes[i] == className)
                            return true;
                }
            }
            catch { }
            return false;
        }

        private static float Area(VisualElement e) =>
            e.layout.width * e.layout.height;

        /// <summary>A texture the size of the picture showing it.</summary>
        private static RenderTexture NewTexture(long id, string kind, Rect r)
        {
            // The art maps across the whole texture, so width over height is kept
            // and the longer side asks for twice the room the shirt will be seen at.
            var longer = Mathf.Max(r.width, r.height);
            // The longer side asks for twice its layout size, held between 320 and 1024, and both
            // sides share one scale so width over height is kept. A 100x120 picture gives 240,
            // raised to 320, so the scale is 2.667 and the texture is 267x320. A 600x400 picture
            // gives 1200, cut to 1024, so the texture is 1024x683. A zero-sized rectangle would
            // divide by zero here, so this expects a measured picture.
            var scale = Mathf.Clamp(longer * PixelsPerLayoutUnit, SmallestSide, LargestSide) / longer;
            var width = Mathf.Max(1, Mathf.RoundToInt(r.width * scale));
            var height = Mathf.Max(1, Mathf.RoundToInt(r.height * scale));
            var texture = new RenderTexture(width, height, 24) { antiAliasing = 4 };
            texture.name = $"ActionLink kit {id} {kind}";
            // This keeps Unity's unused-asset sweep from unloading a texture that only the UI
            // refers to.
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            texture.Create();
            // Create can fail. The caller gets null and must leave the game's picture in place.
            if (!texture.IsCreated())
            {
                KitsPlugin.Logger.LogWarning($"[Kits] kit texture {id} {kind} {width}x{height} could not be created");
                RenderTextures.SafeDestroy(texture);
                return null;
            }
            return texture;
        }
    }
}
