/*
 * Builds a full-screen tutorial overlay for the studio workspace, opens and closes it, and fills a
 * compact quick-guide dock. BuildTutorialOverlay creates a dimmed backdrop, a panel and a header.
 * It then calls BuildTutorialScrollContent to get a clipped, vertically scrolling content rect.
 * Cards, a section header and a shortcut reference are stacked into that rect by passing a running
 * y offset through helpers; each helper returns the next free y, and the final value sets the
 * content height. Scroll relays are pointed at the shared _tutorialScrollRect field, so that field
 * must exist before any relay is attached. The overlay starts hidden; OpenTutorialOverlay and
 * CloseTutorialOverlay toggle it and keep _tutorialOpen and _modalUiOpen in step.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// Builds the whole tutorial hierarchy once under _workspace and leaves it inactive. Run it
        /// before OpenTutorialOverlay, which returns early while _tutorialOverlay is still null.
        /// </summary>
        private void BuildTutorialOverlay()
        {
            // The backdrop is near-black at 0.92 alpha and stretched with zero insets, so it
            // covers the whole workspace behind the panel.
            _tutorialOverlay = StudioUIFactory.CreateRect("TutorialFullscreenOverlay", _workspace, new Color(0.02f, 0.02f, 0.02f, 0.92f));
            StudioUIFactory.Stretch(_tutorialOverlay.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);

            GameObject shell = StudioUIFactory.CreateRect("TutorialFullscreenPanel", _tutorialOverlay.transform, StudioPalette.Panel);
            // The panel keeps a margin of 56 units on the left and right and 48 units on the top
            // and bottom inside the backdrop.
            StudioUIFactory.Stretch(shell.GetComponent<RectTransform>(), 56f, 48f, 56f, 48f);

            // The bar is anchored to the top edge across the full width, with a pivot at its top.
            // An offsetMin of -4 and an offsetMax of 0 make it exactly 4 units tall.
            GameObject accentBar = StudioUIFactory.CreateRect("TutorialAccentBar", shell.transform, StudioOrange);
            RectTransform accentRect = accentBar.GetComponent<RectTransform>();
            accentRect.anchorMin = new Vector2(0f, 1f);
            accentRect.anchorMax = new Vector2(1f, 1f);
            accentRect.pivot = new Vector2(0.5f, 1f);
            accentRect.offsetMin = new Vector2(0f, -4f);
            accentRect.offsetMax = new Vector2(0f, 0f);

            GameObject header = StudioUIFactory.CreateRect("TutorialHeaderBg", shell.transform, StudioPalette.Header);
            // The header starts 4 units down, directly below the accent bar, and is 92 units tall.
            // Its band therefore ends 96 units below the panel top.
            StudioUIFactory.SetTopLeft(header.GetComponent<RectTransform>(), 0f, 4f, 2000f, 92f);

            RawImage icon = StudioUIFactory.CreateIconImage(
                "TutorialBrandIcon",
                header.transform,
                StudioIcons.GetToolIcon("build"),
                TutorialContentPad,
                22f,
                40f,
                StudioOrange);
            // The icon is null-checked before use. Raycasts are switched off so pointer events
            // over the icon reach the elements beneath it.
            if (icon != null)
            {
                icon.raycastTarget = false;
            }

            Text title = StudioUIFactory.CreateText("TutorialFullscreenTitle", header.transform, "Valheim Studio Editor", 18, StudioPalette.Text, TextAnchor.UpperLeft);
            title.fontStyle = FontStyle.Bold;
            StudioUIFactory.SetTopLeft(title.rectTransform, 78f, 18f, 420f, 28f);
            Text subtitle = StudioUIFactory.CreateText("TutorialFullscreenSubtitle", header.transform, "Schritt für Schritt · Tastenangaben zeigen die Standardbelegung; aktuelle Belegung unter Shortcuts.", 13, StudioPalette.MutedText, TextAnchor.UpperLeft);
            StudioUIFactory.SetTopLeft(subtitle.rectTransform, 78f, 48f, 720f, 22f);

            // The right-aligned hint and the caption below it share x 760 and width 220, so both
            // right edges line up at 980.
            Text closeHint = StudioUIFactory.CreateText("TutorialFullscreenCloseHint", header.transform, "Leertaste oder Esc", 12, StudioOrange, TextAnchor.UpperRight);
            closeHint.fontStyle = FontStyle.Bold;
            StudioUIFactory.SetTopLeft(closeHint.rectTransform, 760f, 24f, 220f, 20f);
            Text closeHintSub = StudioUIFactory.CreateText("TutorialFullscreenCloseHintSub", header.transform, "schließt dieses Fenster", 12, StudioPalette.MutedText, TextAnchor.UpperRight);
            StudioUIFactory.SetTopLeft(closeHintSub.rectTransform, 760f, 44f, 220f, 18f);

            // This call also assigns _tutorialScrollRect and _tutorialScrollContentRect, which the
            // height update and the backdrop relay below depend on.
            Transform scrollContent = BuildTutorialScrollContent(shell.transform);
            // Running vertical offset inside the scroll content, starting 12 units from the top.
            // Each Add* call returns the y where the next element begins.
            float tutorialY = 12f;

            // Each wide card is 190 tall plus TutorialCardGap. Starting at 12, card 01 occupies 12
            // to 202, and card 02 starts at 202 + TutorialCardGap. Every card here passes a null
            // icon and no shortcut chips.
            tutorialY = AddTutorialWideCard(scrollContent, tutorialY, "01", "Editor starten und zurückkehren", "Rechter Shift öffnet und schließt den Editor ohne Hammer. Beim Verlassen werden Änderungen gespeichert.\nRechts oben unter Einstellungen wählst du Hauptmenü oder zuletzt geöffnetes Menü beim Start.\nBackspace geht eine Menüebene zurück. Language schaltet die Sprache dauerhaft um.", StudioPalette.Accent, null);
            tutorialY = AddTutorialWideCard(scrollContent, tutorialY, "02", "Ansicht und Kamera", "Links stehen Werkzeuge, rechts der Inspector, unten der Objekt-Browser.\nRechtsklick steuert den Blick, Mittelklick verschiebt die Kamera. WASD bewegt sie.\nF9 öffnet die Screenshot-Kamera; nochmals F9 zeigt Vollbild. F8 kehrt zum Editor zurück.", StudioPalette.Accent, null);
            tutorialY = AddTutorialWideCard(scrollContent, tutorialY, "03", "Auswahl und Weltobjekte", "Linksklick wählt ein Objekt; Alt+Klick ergänzt die Auswahl. Ziehen wählt mehrere Objekte.\nZ aktiviert die Tiefenauswahl. O oder das X unten links hebt die Auswahl auf.\nWeltobjekte AN erlaubt auch Bäume, Felsen und andere Landschaftsobjekte. Entf löscht die Auswahl.", StudioPalette.Accent, null);
            tutorialY = AddTutorialWideCard(scrollContent, tutorialY, "04", "Bauen und Quick-Pick", "B öffnet den Baumodus. Wähle ein Bauteil im Browser und platziere es im Viewport mit Linksklick.\nF übernimmt ein anvisiertes Bauteil zur Platzierung. Rechtsklick oder Esc bricht die Vorschau ab.\nNach dem Platzieren folgt dasselbe Bauteil erneut mit automatischer Snappunktwahl.", StudioPalette.Accent, null);
            tutorialY = AddTutorialWideCard(scrollContent, tutorialY, "05", "Snappunkte und Bewegung", "G startet das Verschieben; Q/E wechseln den Quell-Snappunkt. T halten zeigt Punkte zur direkten Auswahl.\nTaste 4 aktiviert Punkt-zu-Punkt-Snap: zuerst Quelle, dann Ziel wählen.\nFreies Bewegen deaktiviert Objekt-Snap. Das Move-Gizmo gehört zum Verschiebemodus und bleibt beim normalen Bauen verborgen.", StudioPalette.Accent, null);
            tutorialY = AddTutorialWideCard(scrollContent, tutorialY, "06", "Rotation und Extrudieren", "R aktiviert die Rotation und ihre Ringe. Der gewählte Snap-Anker dient beim Andocken als Drehpunkt.\nExtrude erstellt Kopien in den lokalen Teilrichtungen. Schieberegler zeigen die Vorschau; E bestätigt sie.\nBei Gruppen zählt die gemeinsame Ausdehnung. Dächer sollen entlang ihrer anschließenden Snappunkte weiterlaufen.", StudioPalette.Accent, null);
            tutorialY = AddTutorialWideCard(scrollContent, tutorialY, "07", "Kopieren, Löschen und Rückgängig", "Ctrl+C kopiert, Ctrl+V fügt die Auswahl zur Platzierung ein. Entf löscht ausgewählte Objekte.\nDie Pfeile oben führen Rückgängig und Wiederholen aus. Die aktuelle Belegung steht unter Shortcuts.\nEin Vegetations-Pinselklick wird als gemeinsame Aktion rückgängig gemacht.", StudioPalette.Accent, null);
            tutorialY = AddTutorialWideCard(scrollContent, tutorialY, "08", "Blueprints und Vorschaubild", "Blueprint erstellen speichert die Auswahl. Snap-Verbund erweitert eine Auswahl auf verbundene Bauteile.\nEin Klick in der Bibliothek wählt ein Blueprint; ▶ startet die Platzierung. Ordner und Namen sind bearbeitbar.\nIm weißen Vorschauraum bleibt das Objekt fest. Bewege die Kamera und speichere Bild und Blueprint zusammen.", StudioPalette.Accent, null);
            tutorialY = AddTutorialWideCard(scrollContent, tutorialY, "09", "Terrain und Feinarbeit", "Kreis oder Quadrat bestimmt die Pinselfläche. Mausrad verändert die Größe, Ctrl+Mausrad Stärke oder Tiefe.\nFlatten übernimmt die Höhe beim ersten Klick und hält sie während des Strichs. Feinarbeit erlaubt eine feste Zielhöhe.\nDort gibt es Feinschritte, Einzelklick, Wiederholungsintervall und Gebäude ausblenden für freie Sicht auf den Boden.", StudioPalette.Accent, null);
            tutorialY = AddTutorialWideCard(scrollContent, tutorialY, "10", "Bodenbelag und Gras", "Bodenbelag & Gras bietet Gras entfernen, Gras wiederherstellen, Erdweg, Steinpflaster und kultivierten Boden.\nGras entfernen legt Erdboden wie mit der Harke frei, ohne die Terrainhöhe zu verändern, auch unter Gebäuden.\nDas Untermenü bleibt bei der Werkzeugwahl offen. Radius und Form gelten auch hier; Backspace führt zurück.", StudioPalette.Accent, null);
            tutorialY = AddTutorialWideCard(scrollContent, tutorialY, "11", "Vegetationspinsel und Löschen", "Wähle Kategorie und Biom. Bäume, Sämlinge sowie Stämme und Stümpfe sind getrennt.\nMehrfachauswahl/Pinsel mischt ausgewählte Arten. Radius, Dichte, Mindestabstand und Zufall steuern die Verteilung.\nWeltobjekte löschen schaltet auf einen roten Löschpinsel um. Bauobjekte und Lebewesen bleiben erhalten.", StudioPalette.Accent, null);
            tutorialY = AddTutorialWideCard(scrollContent, tutorialY, "12", "Strukturelle Integrität", "Im Baumodus öffnet Strukturelle Integrität die Prüfung. Klicke ein Teil für Farbe und verbleibende Bauhöhe.\nDie Verbundprüfung beginnt nach dem Button mit einem Startbauteil; Alt+Klick ergänzt weitere Verbünde.\nBlau: volle Stütze, Grün: stabil, Gelb: geringe Reserve, Rot: kritisch. Zahlen sind Richtwerte; O beendet die Markierung.", StudioPalette.Accent, null);
            tutorialY = AddTutorialWideCard(scrollContent, tutorialY, "13", "Weltzeit, Wetter und Inspector", "Pause Welt hält die Welt an; Editor-Werkzeuge bleiben verfügbar. Play Welt setzt die Zeit fort.\nZeit fixieren, Tag/Nacht und Wetter verändern die echte Welt und sind auch im Studio-Look sichtbar.\nDer Inspector zeigt Objektwerte, Reparatur und Restbauhöhe. Kamerasteuerung enthält Zoom, Flug- und Pan-Geschwindigkeit.", StudioPalette.Accent, null);
            tutorialY = AddTutorialWideCard(scrollContent, tutorialY, "14", "Eigene Shortcuts", "+ Shortcut schließt das Fenster zur Zielauswahl. Klicke die gewünschte Schaltfläche oder ein Bauteil an.\nAlt+P bestätigt den letzten Klick. Danach Namen und Tastenkombination festlegen; Esc bricht die Zielauswahl ab.\nX entfernt die Belegung. Eigene Shortcuts sind löschbar, alle Belegungen zurücksetzbar und dauerhaft gespeichert.", StudioPalette.Accent, null);
            // The section header consumes a fixed 48 units.
            tutorialY = AddTutorialPhaseHeader(scrollContent, tutorialY, "Schnellreferenz", "Shortcuts oben öffnen, um Editor-Aktionen neu zu belegen oder eigene Shortcuts für Schaltflächen und Bauteile zu erstellen.");
            // The reference block consumes 196 units plus TutorialCardGap.
            tutorialY = AddTutorialShortcutReference(scrollContent, tutorialY);
            if (_tutorialScrollContentRect != null)
            {
                // With a gap of g, the total is 12 + 14 × (190 + g) + 48 + 196 + g, followed by
                // the 24-unit bottom padding added here.
                float scrollContentHeight = tutorialY + 24f;
                // The content is anchored and pivoted at the top, so a bottom offset of -height
                // makes its height exactly scrollContentHeight. This replaces the 1200 set during
                // construction.
                _tutorialScrollContentRect.offsetMin = new Vector2(0f, -scrollContentHeight);
                // The right offset of -12 keeps the content clear of the scrollbar, which occupies
                // 2 to 10 units from the viewport's right edge.
                _tutorialScrollContentRect.offsetMax = new Vector2(-12f, 0f);
            }

            Button closeButton = StudioUIFactory.CreateButton("TutorialFullscreenClose", shell.transform, "Verstanden – Tutorial schließen", 13, StudioOrange, StudioPalette.Text);
            RectTransform closeRect = closeButton.GetComponent<RectTransform>();
            closeRect.anchorMin = new Vector2(0.5f, 0f);
            closeRect.anchorMax = new Vector2(0.5f, 0f);
            closeRect.pivot = new Vector2(0.5f, 0f);
            // The button is anchored and pivoted at the bottom center, 16 units up and 38 tall, so
            // it reaches 54 units above the panel bottom, inside the viewport's 68-unit bottom
            // inset.
            closeRect.anchoredPosition = new Vector2(0f, 16f);
            closeRect.sizeDelta = new Vector2(320f, 38f);
            closeButton.onClick.AddListener(CloseTutorialOverlay);
            AttachTutorialScrollRelay(_tutorialOverlay);
            // The overlay is built inactive and only appears through OpenTutorialOverlay.
            _tutorialOverlay.SetActive(false);
        }

        /// <summary>
        /// Creates a masked viewport with a vertical ScrollRect, a content rect and a scrollbar. It
        /// stores the ScrollRect and the content rect in fields and returns the content transform
        /// as the parent for cards.
        /// </summary>
        private Transform BuildTutorialScrollContent(Transform panel)
        {
            GameObject viewport = StudioUIFactory.CreateRect("TutorialScrollViewport", panel, new Color(0f, 0f, 0f, 0f));
            // The insets of 100 at the top and 68 at the bottom keep the viewport clear of the
            // 96-unit header band and the 54-unit close button area.
            StudioUIFactory.Stretch(viewport.GetComponent<RectTransform>(), 24f, 100f, 24f, 68f);
            RectTransform viewportRect = viewport.GetComponent<RectTransform>();
            // RectMask2D clips the children to the viewport rect, so cards scrolled out of view
            // are not drawn. The component is added only if it is missing.
            if (viewport.GetComponent<RectMask2D>() == null)
            {
                viewport.AddComponent<RectMask2D>();
            }

            Image viewportImage = viewport.GetComponent<Image>();
            if (viewportImage != null)
            {
                // The viewport is fully transparent but stays a raycast target, so drags and wheel
                // input over empty space still land on it.
                viewportImage.raycastTarget = true;
            }

            // An existing ScrollRect is reused; otherwise one is added.
            _tutorialScrollRect = viewport.GetComponent<ScrollRect>();
            if (_tutorialScrollRect == null)
            {
                _tutorialScrollRect = viewport.AddComponent<ScrollRect>();
            }

            _tutorialScrollRect.horizontal = false;
            _tutorialScrollRect.vertical = true;
            // Clamped movement stops the content at both ends with no elastic overshoot. The low
            // deceleration rate lets inertia die out quickly after a drag.
            _tutorialScrollRect.movementType = ScrollRect.MovementType.Clamped;
            _tutorialScrollRect.inertia = true;
            _tutorialScrollRect.decelerationRate = 0.12f;
            // A sensitivity of zero means wheel input applied directly to the ScrollRect does not
            // move it. Wheel handling is set up through the relays attached at the end of this
            // method.
            _tutorialScrollRect.scrollSensitivity = 0f;
            _tutorialScrollRect.viewport = viewportRect;

            GameObject content = StudioUIFactory.CreateRect("TutorialScrollContent", viewport.transform, new Color(0f, 0f, 0f, 0f));
            _tutorialScrollContentRect = content.GetComponent<RectTransform>();
            _tutorialScrollContentRect.anchorMin = new Vector2(0f, 1f);
            _tutorialScrollContentRect.anchorMax = new Vector2(1f, 1f);
            _tutorialScrollContentRect.pivot = new Vector2(0.5f, 1f);
            // The initial height is 1200 units down from the top. BuildTutorialOverlay overwrites
            // it once the real stacked height is known.
            _tutorialScrollContentRect.offsetMin = new Vector2(0f, -1200f);
            _tutorialScrollContentRect.offsetMax = new Vector2(-12f, 0f);
            _tutorialScrollRect.content = _tutorialScrollContentRect;
            // In Unity, 1 is the top of the vertical range, so the tutorial opens at its first
            // card.
            _tutorialScrollRect.verticalNormalizedPosition = 1f;

            GameObject scrollbar = StudioUIFactory.CreateRect("TutorialScrollbar", viewport.transform, StudioPalette.Border);
            RectTransform scrollbarRect = scrollbar.GetComponent<RectTransform>();
            scrollbarRect.anchorMin = new Vector2(1f, 0f);
            scrollbarRect.anchorMax = new Vector2(1f, 1f);
            scrollbarRect.pivot = new Vector2(1f, 0.5f);
            // The bar is anchored to the viewport's right edge over its full height, is 8 units
            // wide, and sits 2 units in from the edge with 4 units of vertical inset.
            scrollbarRect.offsetMin = new Vector2(-10f, 4f);
            scrollbarRect.offsetMax = new Vector2(-2f, -4f);
            Scrollbar scroll = scrollbar.AddComponent<Scrollbar>();
            // Bottom-to-top matches the ScrollRect's normalized position, where 1 is the top.
            scroll.direction = Scrollbar.Direction.BottomToTop;

            GameObject sliding = new GameObject("Sliding Area", typeof(RectTransform));
            sliding.transform.SetParent(scrollbar.transform, false);
            // The sliding area is inset 4 units vertically, and the handle stretches to fill it.
            // The Scrollbar sizes the handle's anchors within this area.
            StudioUIFactory.Stretch(sliding.GetComponent<RectTransform>(), 0f, 4f, 0f, 4f);
            GameObject handle = StudioUIFactory.CreateRect("Handle", sliding.transform, StudioPalette.AccentSoft);
            RectTransform handleRect = handle.GetComponent<RectTransform>();
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = Vector2.zero;
            handleRect.offsetMax = Vector2.zero;
            // The handle image doubles as the scrollbar's target graphic, and it stays raycastable
            // so it can be dragged.
            Image handleImage = handle.GetComponent<Image>();
            if (handleImage != null)
            {
                handleImage.raycastTarget = true;
            }

            scroll.handleRect = handleRect;
            scroll.targetGraphic = handleImage;
            _tutorialScrollRect.verticalScrollbar = scroll;
            // When the content fits inside the viewport, the scrollbar hides and the viewport
            // expands into its space.
            _tutorialScrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            // The relays go on the viewport, the content and the panel, after _tutorialScrollRect
            // is set. Each relay captures the current value of that field as its Target.
            AttachTutorialScrollRelay(viewport);
            AttachTutorialScrollRelay(content);
            AttachTutorialScrollRelay(panel.gameObject);
            return content.transform;
        }

        /// <summary>
        /// Adds a StudioInspectorScrollRelay or reuses an existing one, then points it at the
        /// current _tutorialScrollRect. Repeated calls on the same object update one relay instead
        /// of stacking several. A null target is ignored.
        /// </summary>
        private void AttachTutorialScrollRelay(GameObject target)
        {
            if (target == null)
            {
                return;
            }

            StudioInspectorScrollRelay relay = target.GetComponent<StudioInspectorScrollRelay>();
            if (relay == null)
            {
                relay = target.AddComponent<StudioInspectorScrollRelay>();
            }

            relay.Target = _tutorialScrollRect;
            // Sets 96 pixels per row on each relay.
            relay.RowPixels = 96f;
        }

        /// <summary>
        /// Draws a 1-unit divider, a bold title and a muted subtitle at the given y, and returns y
        /// + 48 as the start of the next element. The title is folded into the object names so that
        /// several headers get distinct names.
        /// </summary>
        private float AddTutorialPhaseHeader(Transform parent, float y, string title, string subtitle)
        {
            // The divider sits 6 units below y and is 1040 wide, starting at TutorialContentPad.
            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateRect("PhaseLine_" + title, parent, StudioPalette.Line).GetComponent<RectTransform>(), TutorialContentPad, y + 6f, 1040f, 1f);
            Text phase = StudioUIFactory.CreateText("PhaseTitle_" + title, parent, title, 16, StudioPalette.Text, TextAnchor.UpperLeft);
            phase.fontStyle = FontStyle.Bold;
            StudioUIFactory.SetTopLeft(phase.rectTransform, TutorialContentPad, y + 16f, 520f, 24f);
            Text phaseSub = StudioUIFactory.CreateText("PhaseSub_" + title, parent, subtitle, 12, StudioPalette.MutedText, TextAnchor.UpperLeft);
            // The subtitle starts at x 448, to the right of the 520-wide title box. Both sit on
            // nearly the same baseline, at y + 16 and y + 18.
            StudioUIFactory.SetTopLeft(phaseSub.rectTransform, 448f, y + 18f, 620f, 20f);
            return y + 48f;
        }

        private float FlushTutorialCardRow(ref int column, ref float rowStartY, float currentY)
        {
            if (column == 1)
            {
                column = 0;
                currentY = rowStartY + TutorialCardHeight + TutorialCardGap;
                rowStartY = currentY;
            }

            return currentY;
        }

        private float AddTutorialCardGrid(
            Transform parent,
            ref int column,
            ref float rowStartY,
            float currentY,
            string step,
            string title,
            string body,
            Color accent,
            string toolIcon,
            params string[] shortcuts)
        {
            float x = TutorialContentPad + column * (TutorialCardWidth + TutorialCardGap);
            float y = rowStartY;
            AddTutorialCard(parent, x, y, TutorialCardWidth, TutorialCardHeight, step, title, body, accent, toolIcon, shortcuts);
            column++;
            if (column >= 2)
            {
                column = 0;
                rowStartY += TutorialCardHeight + TutorialCardGap;
                return rowStartY;
            }

            return currentY;
        }

        /// <summary>
        /// Places one full-width card at a fixed height of 190 and width of 1030 at the content
        /// pad, and returns the y just below it plus TutorialCardGap.
        /// </summary>
        private float AddTutorialWideCard(
            Transform parent,
            float y,
            string step,
            string title,
            string body,
            Color accent,
            string toolbarIcon,
            params string[] shortcuts)
        {
            float height = 190f;
            AddTutorialCard(parent, TutorialContentPad, y, 1030f, height, step, title, body, accent, toolbarIcon, shortcuts);
            return y + height + TutorialCardGap;
        }

        /// <summary>
        /// Builds one card at (x, y) with an accent stripe, a step badge, an optional icon, a
        /// title, a body and optional shortcut chips. Child positions are derived from width and
        /// height, so the same code serves any card size.
        /// </summary>
        private void AddTutorialCard(
            Transform parent,
            float x,
            float y,
            float width,
            float height,
            string step,
            string title,
            string body,
            Color accent,
            string iconKey,
            string[] shortcuts)
        {
            GameObject card = StudioUIFactory.CreateRect("TutorialCard_" + step, parent, StudioPalette.PanelAlt);
            StudioUIFactory.SetTopLeft(card.GetComponent<RectTransform>(), x, y, width, height);
            GameObject stripe = StudioUIFactory.CreateRect("AccentStripe", card.transform, accent);
            // The stripe is 4 units wide and spans the full card height on the left edge.
            StudioUIFactory.SetTopLeft(stripe.GetComponent<RectTransform>(), 0f, 0f, 4f, height);

            GameObject badge = StudioUIFactory.CreateRect("StepBadge", card.transform, accent);
            // The 34×34 badge sits at (16, 14). The title starts at x 58, which is 8 units past
            // the badge's right edge at 50.
            StudioUIFactory.SetTopLeft(badge.GetComponent<RectTransform>(), 16f, 14f, 34f, 34f);
            Text stepText = StudioUIFactory.CreateText("Step", badge.transform, step, 12, StudioPalette.Text, TextAnchor.MiddleCenter);
            stepText.fontStyle = FontStyle.Bold;
            StudioUIFactory.Stretch(stepText.rectTransform, 0f, 0f, 0f, 0f);

            if (!string.IsNullOrEmpty(iconKey))
            {
                // The key is looked up as a tool icon first, then as a toolbar icon. If neither
                // lookup returns a texture, the card is built without an icon.
                Texture2D cardIcon = StudioIcons.GetToolIcon(iconKey) ?? StudioIcons.GetToolbarIcon(iconKey);
                if (cardIcon != null)
                {
                    // The icon sits 46 units in from the right edge. For a 1030-wide card that is
                    // x 984; with a size of 28 it ends 18 units short of the edge.
                    RawImage icon = StudioUIFactory.CreateIconImage(
                        "CardIcon",
                        card.transform,
                        cardIcon,
                        width - 46f,
                        14f,
                        28f,
                        accent);
                    if (icon != null)
                    {
                        icon.raycastTarget = false;
                    }
                }
            }

            Text titleText = StudioUIFactory.CreateText("Title", card.transform, title, 14, StudioPalette.Text, TextAnchor.UpperLeft);
            titleText.fontStyle = FontStyle.Bold;
            StudioUIFactory.SetTopLeft(titleText.rectTransform, 58f, 16f, width - 74f, 24f);

            Text bodyText = StudioUIFactory.CreateText("Body", card.transform, body, 13, StudioPalette.MutedText, TextAnchor.UpperLeft);
            bodyText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Text wraps horizontally, and lines past the body box are cut off rather than
            // spilling over the chip row.
            bodyText.verticalOverflow = VerticalWrapMode.Truncate;
            bodyText.lineSpacing = 1.08f;
            // The body box starts at y 54 and is height - 92 tall. For a 190-tall card it runs
            // from 54 to 152, leaving room for chips at height - 34, which is 156.
            StudioUIFactory.SetTopLeft(bodyText.rectTransform, 16f, 54f, width - 32f, height - 92f);

            // A call with no params values passes an empty array, so no chips are drawn for it.
            if (shortcuts != null && shortcuts.Length > 0)
            {
                AddTutorialShortcutChips(card.transform, 16f, height - 34f, width - 32f, shortcuts);
            }
        }

        /// <summary>
        /// Lays chips left to right from (x, y) and wraps to a new row 26 units lower when the next
        /// chip would pass x + maxWidth. Null or empty entries are skipped and take no space.
        /// </summary>
        private void AddTutorialShortcutChips(Transform parent, float x, float y, float maxWidth, string[] shortcuts)
        {
            float cursorX = x;
            float rowY = y;
            for (int i = 0; i < shortcuts.Length; i++)
            {
                string shortcut = shortcuts[i];
                if (string.IsNullOrEmpty(shortcut))
                {
                    continue;
                }

                // The width grows by 7.2 per character plus 16, with a floor of 34. "Ctrl+C" gives
                // 6 × 7.2 + 16 = 59.2, and "G" gives 23.2, which is raised to 34.
                float chipWidth = Mathf.Max(34f, shortcut.Length * 7.2f + 16f);
                // The check cursorX > x keeps a chip that is wider than maxWidth on the current
                // row when that row is still empty. Without it, the chip would leave a blank row
                // behind before being placed.
                if (cursorX + chipWidth > x + maxWidth && cursorX > x)
                {
                    cursorX = x;
                    rowY += 26f;
                }

                GameObject chip = StudioUIFactory.CreateRect("Chip_" + shortcut, parent, StudioPalette.Button);
                StudioUIFactory.SetTopLeft(chip.GetComponent<RectTransform>(), cursorX, rowY, chipWidth, 22f);
                Text chipText = StudioUIFactory.CreateText("Label", chip.transform, shortcut, 12, StudioPalette.Text, TextAnchor.MiddleCenter);
                chipText.fontStyle = FontStyle.Bold;
                StudioUIFactory.Stretch(chipText.rectTransform, 4f, 0f, 4f, 0f);
                // Chips are separated by a 6-unit gap.
                cursorX += chipWidth + 6f;
            }
        }

        /// <summary>
        /// Draws the 1030×196 shortcut reference panel with six chip groups in two columns, and
        /// returns the y below it plus TutorialCardGap.
        /// </summary>
        private float AddTutorialShortcutReference(Transform parent, float y)
        {
            GameObject panel = StudioUIFactory.CreateRect("TutorialShortcutReference", parent, StudioPalette.PanelAlt);
            StudioUIFactory.SetTopLeft(panel.GetComponent<RectTransform>(), TutorialContentPad, y, 1030f, 196f);
            GameObject stripe = StudioUIFactory.CreateRect("AccentStripe", panel.transform, StudioOrange);
            StudioUIFactory.SetTopLeft(stripe.GetComponent<RectTransform>(), 0f, 0f, 4f, 196f);

            // The left column is at x 20, with group rows at y 16, 72 and 128, 56 units apart.
            AddTutorialReferenceGroup(panel.transform, 20f, 16f, "Navigation", new[] { "RShift", "F9", "F8", "WASD", "RMB", "Scroll" });
            AddTutorialReferenceGroup(panel.transform, 20f, 72f, "Werkzeuge", new[] { "Select", "G", "B", "4", "Q", "E", "H", "Z" });
            // Within the 480-wide limit the cursor ends at 20 to 500. The "Undo/Redo: Pfeile oben"
            // chip (22 chars, 174.4 wide) still fits, ending at 499.2. "O" would end at 539.2, so
            // it wraps to y 128 + 20 + 26 = 174 and ends at the panel's 196 bottom.
            AddTutorialReferenceGroup(panel.transform, 20f, 128f, "Aktionen", new[] { "LMB", "RMB", "MMB", "Esc", "Ctrl+C", "Ctrl+V", "Undo/Redo: Pfeile oben", "O" });

            // The right column starts at x 540, so a left group's 480-unit limit ends at 500 and
            // leaves a 40-unit gutter.
            AddTutorialReferenceGroup(panel.transform, 540f, 16f, "Move-Menü", new[] { "Objekt-Snap", "Freies Bewegen", "Snap-Zahlen", "X/Y/Z" });
            AddTutorialReferenceGroup(panel.transform, 540f, 72f, "Inspector", new[] { "Klar", "Nebel", "Regen", "Auto", "Zeit" });
            AddTutorialReferenceGroup(panel.transform, 540f, 128f, "Hinweis", new[] { "Leertaste = Tutorial zu", "RMB = Kamera" });

            return y + 196f + TutorialCardGap;
        }

        private void AddTutorialReferenceGroup(Transform parent, float x, float y, string groupTitle, string[] chips)
        {
            Text groupText = StudioUIFactory.CreateText("Group_" + groupTitle, parent, groupTitle, 12, StudioOrange, TextAnchor.UpperLeft);
            groupText.fontStyle = FontStyle.Bold;
            // Each group may use 480 for its width, and its chips wrap within that
            // width.
            StudioUIFactory.SetTopLeft(groupText.rectTransform, x, y, 480f, 18f);
            AddTutorialShortcutChips(parent, x, y + 20f, 480f, chips);
        }

        /// <summary>
        /// Shows the overlay above its siblings and scrolls it back to the top. It clears the
        /// selection number labels and snap point markers and sets both open flags. The method does
        /// nothing until BuildTutorialOverlay has run.
        /// </summary>
        private void OpenTutorialOverlay()
        {
            if (_tutorialOverlay == null)
            {
                return;
            }

            _tutorialOpen = true;
            _modalUiOpen = true;
            _tutorialOverlay.SetActive(true);
            // Moving the overlay to the last sibling draws it over the other workspace children
            // and makes it the first hit for pointer raycasts.
            _tutorialOverlay.transform.SetAsLastSibling();
            if (_tutorialScrollRect != null)
            {
                // Each opening starts at the first card, whatever position was scrolled to last
                // time.
                _tutorialScrollRect.verticalNormalizedPosition = 1f;
            }

            HideSelectionNumberLabels();
            HideSnapPointMarkers();
            SetStatus("Tutorial geöffnet | Leertaste schließt.");
        }

        /// <summary>
        /// Clears both flags even when the overlay was never built, and hides the overlay only if
        /// it exists. This method is also wired to the close button's onClick.
        /// </summary>
        private void CloseTutorialOverlay()
        {
            _tutorialOpen = false;
            _modalUiOpen = false;
            if (_tutorialOverlay != null)
            {
                _tutorialOverlay.SetActive(false);
            }

            SetStatus("Tutorial geschlossen.");
        }

        /// <summary>
        /// Fills the overview dock's Body child with 13 numbered steps. y starts at 8 and advances
        /// by 70 or 74 after each step, so step 01 is at 8, 02 at 78, 03 at 148 and 04 at 222.
        /// </summary>
        private void BuildOverviewDock()
        {
            _overviewDock = CreateDockPanel("Overview", "KURZANLEITUNG");
            // The steps are parented under the child named "Body" of the panel returned by
            // CreateDockPanel.
            Transform body = _overviewDock.transform.Find("Body");
            float y = 8f;
            AddOverviewStep(body, "01", "Editor starten", "Rechter Shift schaltet den Editor ein und aus – überall, ohne Hammer. Beim Beenden werden Änderungen gespeichert.", y, StudioPalette.Accent);
            y += 70f;

            AddOverviewStep(body, "02", "Screenshot-Modus", "F9 startet die Screenshot-Kamera mit Einstellungen. Nochmal F9 = Vollbild (Maus aus). F8 kehrt zum Editor zurück.", y, StudioPalette.AccentSoft);
            y += 70f;

            AddOverviewStep(body, "03", "Bauen", "B öffnet den Build-Browser. Linksklick setzt; danach wird dasselbe Teil automatisch weiter vorbereitet.", y, StudioPalette.Operator);
            y += 74f;

            AddOverviewStep(body, "04", "Bestätigen & Abbrechen", "Linksklick platziert. Rechtsklick oder Esc bricht ab – auch mitten im Build- oder Move-Modus.", y, StudioPalette.AxisY);
            y += 74f;

            AddOverviewStep(body, "05", "Auswahl", "Select öffnet links das Menü für Reichweite, Löschen und Weltobjekte. Z schaltet Tiefen-Auswahl beim Ziehen. Punkt-Selektion (4) setzt 4–30 Snappunkte als Polygon.", y, StudioPalette.AxisZ);
            y += 70f;

            AddOverviewStep(body, "06", "Bewegen", "G bewegt die Auswahl. Taste 4 für Punkt-zu-Punkt-Snap: Source am Objekt, dann Ziel am anderen Bauteil anklicken.", y, StudioPalette.Operator);
            y += 70f;

            AddOverviewStep(body, "07", "Snappunkte", "Q und E wechseln den aktiven Snappunkt am bewegten Objekt. T halten zeigt alle Source-Snaps und friert das Objekt ein; Klick wählt den Anker. H hält das Objekt stabil beim Source-Picken.", y, StudioPalette.Accent);
            y += 74f;

            AddOverviewStep(body, "08", "Kamera & Zoom", "Im Move-Modus dreht das Mausrad nur nach Aktivierung mit R. Über UI scrollt nur das Menü. Zoom und Fluggeschwindigkeit im Inspector unter Kamerasteuerung.", y, StudioPalette.AccentSoft);
            y += 74f;

            AddOverviewStep(body, "09", "Kopieren & Undo", "Ctrl+C kopiert, Ctrl+V fügt am Cursor ein. Undo/Redo über die oberen Pfeile; Shortcuts dafür im Menü Shortcuts belegbar.", y, StudioPalette.Accent);
            y += 74f;

            AddOverviewStep(body, "10", "Reparieren", "Im Inspector: ausgewähltes Bauteil auf 100 % Haltbarkeit setzen.", y, StudioPalette.AxisY);
            y += 70f;

            AddOverviewStep(body, "11", "Oberfläche", "Tools links, Inspector rechts, Build-Browser unten. Das Tutorial oben im Menü erklärt alles im Detail.", y, StudioPalette.MutedText);
            y += 70f;

            AddOverviewStep(body, "12", "Zeit & Wetter", "Im Studio-Look ändert Zeit nur die Editor-Lichtvorschau. Im echten Valheim-Look steuert Zeit die echte Tageszeit. Wetter-Buttons (Klar/Nebel/Regen) nutzen Valheims echtes Wetter; Auto setzt es zurück.", y, StudioPalette.AccentSoft);
            y += 74f;

            // The last step needs no further advance because nothing is placed after it.
            AddOverviewStep(body, "13", "Build-Suche", "Suchfeld unten antippen – das Grid filtert sofort. Mausrad scrollt im Browser, nicht die Kamera.", y, StudioPalette.Operator);
        }
    }
}
