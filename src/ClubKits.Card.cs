using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Image = UnityEngine.UIElements.Image;

namespace FMActionLink.Kits
{
    /// The card scan: finds the club details card, reads its club, swaps its kit pictures
    /// for our textures and gives them back, and keeps the card's own controls.
    public partial class ClubKits
    {
        private void Scan()
        {
            PlaceKits();
            // Loaded kit files that no slot and no open viewer uses are let go.
            var used = slots.Select(s => s.Kit).Append(viewer?.CurrentKit).Where(k => k != null).ToList();
            studio.ForgetTexturesExcept(used);
        }

        private void PlaceKits()
        {
            // The "asf" skin, whose card is another tree.
            var asf = StepsMotion;
            VisualElement tile = null, root = null;
            List<VisualElement> pictures = null;
            // The game's screens are the documents' roots; the first one showing the card wins.
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<UIDocument>()))
            {
                var document = o.TryCast<UIDocument>();
                var candidate = document?.rootVisualElement;
                if (candidate == null)
                    continue;
                var (found, shirts) = asf ? FindAsfCard(candidate) : FindCard(candidate);
                if (found != null && IsShown(found))
                {
                    (tile, pictures, root) = (found, shirts, candidate);
                    break;
                }
            }
            // No card on screen: every game picture comes back and the controls go.
            if (tile == null)
            {
                GiveBackAll();
                RemoveControls();
                return;
            }
            currentRoot = root;

            // A new tile drops the old slots, the remembered pictures and the controls. The tree is
            // logged once per skin.
            var pointer = PointerOf(tile);
            if (pointer != (asf ? blockPointer : tilePointer))
            {
                GiveBackAll();
                RemoveControls();
                gameImages.Clear();
                gameImagesClub = -1;
                if (asf) blockPointer = pointer; else tilePointer = pointer;
            }
            if (asf ? !blockStructureLogged : !structureLogged)
            {
                if (asf) blockStructureLogged = true; else structureLogged = true;
                LogTree(tile, look.Skin);
            }

            var id = ReadId(tile) ?? IdFromPictures(pictures);
            if (id is not long clubId || clubId <= 0)
            {
                if (!missingLogged)
                {
                    missingLogged = true;
                    KitsPlugin.Logger.LogWarning("[Kits] the card shows no club id: its 2D kits stay");
                }
                GiveBackAll();
                return;
            }
            // Another club than the slots were made for: they are given back and made anew.
            if (clubId != club)
            {
                GiveBackAll();
                club = clubId;
            }
            if (gameImagesClub != club)
            {
                gameImages.Clear();
                gameImagesClub = club;
            }
            if (modelButton == null)
                AddControls(tile);
            var anyKit = AllKinds.Any(HasKit);
            RefreshControls(anyKit);
            Report(tile, pictures);

            if (!look.CardKits3D || studio.State != KitStudio.Stage.Ready)
            {
                GiveBackAll();
                return;
            }
            var waiting = false;
            for (int i = 0; i < Kinds.Length; i++)
            {
                var picture = pictures[i];
                if (picture == null)
                    continue;
                var slot = slots.Find(s => s.Element.Pointer == picture.Pointer);
                if (slot != null)
                {
                    if (StillOurs(slot))
                        continue;
                    // Something else replaced the picture: ours is dropped without restoring it.
                    slots.Remove(slot);
                    ourTextures.Remove(slot.Target.Pointer);
                    RenderTextures.SafeDestroy(slot.Target);
                    continue;
                }
                // A game kit still loading raises GameKits.Revision when it is ready, which rescans.
                var kit = studio.KitTexture(club, Kinds[i]) ?? GameKits.Get(club, Kinds[i]);
                if (kit == null)
                    continue;
                if (!HasPicture(picture))
                {
                    waiting = waitingForLayout = true;
                    layoutRetries++;
                    continue;
                }
                RememberGameImage(picture);
                var target = NewTexture(club, Kinds[i], picture.layout);
                if (target == null)
                    continue;
                ourTextures.Add(target.Pointer);
                var image = picture.TryCast<Image>();
                if (image != null)
                    image.image = target;
                else
                    picture.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(target));
                slots.Add(new Slot { Element = picture, Image = image, Target = target, Kit = kit });
            }
            // Once every picture is placed, the layout retries start again from zero.
            if (!waiting)
                layoutRetries = 0;
            if (!anyKit)
                GameKits.Diagnose(club);
        }

        /// <summary>The ASF card: the block named "kits frame", and beside each slot's text the
        /// largest element with a picture.</summary>
        private static (VisualElement block, List<VisualElement> pictures) FindAsfCard(VisualElement root)
        {
            var block = FindNamed(root, AsfCardName);
            if (block == null)
                return (null, NoPictures.ToList());
            var pictures = new List<VisualElement>();
            foreach (var textName in AsfSlotTextNames)
            {
                var text = FindNamed(block, textName);
                var beside = text?.hierarchy.parent;
                pictures.Add(beside == null ? null : Descendants(beside)
                    .Where(e => e != beside && e.Pointer != text.Pointer && HasPicture(e))
                    .OrderByDescending(Area)
                    .FirstOrDefault());
            }
            return (block, pictures);
        }

        /// <summary>One line on which kit each slot shows, logged only when it changes.</summary>
        private void Report(VisualElement tile, List<VisualElement> pictures)
        {
            var shown = pictures.Where(p => p != null).ToList();
            var title = shown.Count > 0 ? CardTitle(tile, shown)?.TryCast<TextElement>()?.text : null;
            var kits = Kinds.Select(kind =>
                kind + " " + (!HasKit(kind) ? "none" : IsOfficialKit(kind) ? "game" : "file"));
            var report = $"[Kits] card: club {club} '{title}': {string.Join(", ", kits)}";
            if (report == lastReport)
                return;
            lastReport = report;
            KitsPlugin.Logger.LogInfo(report);
        }

        private void GiveBackAll()
        {
            foreach (var slot in slots)
                GiveBack(slot);
            slots.Clear();
        }

        /// <summary>The picture shows the game's own image again.</summary>
        private void Restore(Slot slot)
        {
            if (slot.Image != null)
                slot.Image.image = gameImages.TryGetValue(slot.Element.Pointer, out var image) ? image : null;
            else
                // Without the inline picture, the stylesheet's background shows again.
                slot.Element.style.backgroundImage = StyleKeyword.Null;
        }

        /// <summary>The open button, the model button, the official badge and the update notice,
        /// added to the tile once per tile.</summary>
        private void AddControls(VisualElement tile)
        {
            openButton = new Button();
            openButton.ClearClassList();
            openButton.style.position = Position.Absolute;
            openButton.style.top = 4;
            openButton.style.right = 4;
            openButton.style.width = OpenButtonSize;
            openButton.style.height = OpenButtonSize;
            openButton.style.backgroundColor = ButtonIdle;
            openButton.hierarchy.Add(Kit3DIcon.Create(OpenButtonSize));
            openButton.clicked += DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(OpenViewer));
            tile.hierarchy.Add(openButton);

            modelButton = new Button { tooltip = Texts.ModelWords.CardTooltip };
            modelButton.ClearClassList();
            modelButton.style.position = Position.Absolute;
            modelButton.style.top = 4;
            modelButton.style.right = OpenButtonSize + 8;
            modelButton.style.height = ModelButtonHeight;
            modelButton.style.fontSize = 10;
            modelButton.style.backgroundColor = ButtonIdle;
            modelButton.clicked += DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(NextCardModel));
            tile.hierarchy.Add(modelButton);

            officialBadge = OfficialBadge.Create(Texts.Current.OfficialKit, CardBadgeScale);
            officialBadge.style.position = Position.Absolute;
            officialBadge.style.top = 4;
            officialBadge.style.left = 4;
            tile.hierarchy.Add(officialBadge);

            noticeLabel = new Label();
            noticeLabel.style.position = Position.Absolute;
            noticeLabel.style.bottom = 2;
            noticeLabel.style.left = 4;
            noticeLabel.style.fontSize = 10;
            noticeLabel.style.display = DisplayStyle.None;
            tile.hierarchy.Add(noticeLabel);
        }

        private void RefreshControls(bool anyKit)
        {
            if (openButton != null)
                openButton.style.display = anyKit ? DisplayStyle.Flex : DisplayStyle.None;
            if (officialBadge != null)
            {
                officialBadge.style.display = IsOfficialKit(Kinds[0]) ? DisplayStyle.Flex : DisplayStyle.None;
                OfficialBadge.Refresh(officialBadge);
            }
            RefreshModelText();
        }

        private void RemoveControls()
        {
            openButton?.RemoveFromHierarchy();
            modelButton?.RemoveFromHierarchy();
            officialBadge?.RemoveFromHierarchy();
            noticeLabel?.RemoveFromHierarchy();
            openButton = modelButton = null;
            officialBadge = null;
            noticeLabel = null;
        }
    }
}
