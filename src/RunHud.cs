/*
 * Builds and drives an overlay on each game HUD while a gauntlet controller exists. The overlay
 * has a status panel at the top of the screen, a hidden war-council card with one hire or
 * discharge row per commander, and an arrow toward the brazier. Attach adds the component once per
 * HUD, and Start builds every object under the HUD's main container. Update polls the controller
 * ten times a second, reading Flow values on the server and the replicated Remote values on
 * clients. CommanderPressed and RefreshCouncil share each row's ConfirmUntil deadline, which turns
 * discharge into a two-press action, and GauntletHudMarker moves the arrow onto the HUD canvas
 * before each UI camera cull.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

namespace BazaarGauntlet
{
    internal sealed partial class GauntletHud : MonoBehaviour
    {
        /// <summary>
        /// Root of the status panel. It stays null when Start bails out early, and Update then does
        /// nothing, so a HUD without a main container gets no overlay.
        /// </summary>
        GameObject panel;
        GameObject council;
        /// <summary>
        /// brazierTarget is a scene object with no parent, placed at the brazier, that only serves
        /// as the indicator's target. Because it hangs outside the HUD hierarchy, OnDestroy must
        /// remove it explicitly.
        /// </summary>
        GameObject brazierArrow, brazierTarget;
        TextMeshProUGUI heading, hint, statusLabel, renownLabel, councilStatus;
        Image progressBar;
        /// <summary>
        /// One row per commander, added in roster order, so a list index equals a commander index.
        /// CommanderPressed relies on this when it reads rows[commander].
        /// </summary>
        readonly System.Collections.Generic.List<Row> rows = new System.Collections.Generic.List<Row>();
        /// <summary>
        /// Unscaled time before which Update skips its refresh. Setting it to 0 forces a refresh on
        /// the next frame, which is how button presses and Toggle get immediate feedback.
        /// </summary>
        float nextUpdate;
        /// <summary>
        /// Indexed by Tier - 1, so commander tiers must lie between 1 and 5 or BuildCouncil throws
        /// while building rows.
        /// </summary>
        static readonly string[] Numerals = { "I", "II", "III", "IV", "V" };

        /// <summary>
        /// Widgets for one commander line. ConfirmUntil is the unscaled time until which a second
        /// press confirms a discharge, and 0 means nothing is pending.
        /// </summary>
        sealed class Row
        {
            public int Commander;
            public Image Background, ButtonImage;
            public MPButton Action;
            public TextMeshProUGUI Name, Detail, Label, Tier;
            public float ConfirmUntil;
        }

        /// <summary>
        /// Returns without change if there is no current controller or the game runs in batch mode.
        /// It skips HUDs that already carry the component, so repeated calls never stack
        /// duplicates.
        /// </summary>
        internal static void Attach()
        {
            if (!GauntletController.Current || Application.isBatchMode)
            {
                return;
            }
            foreach (HUD hud in HUD.readOnlyInstanceList)
            {
                if (hud && !hud.GetComponent<GauntletHud>())
                {
                    hud.gameObject.AddComponent<GauntletHud>();
                }
            }
        }

        void Start()
        {
            HUD hud = GetComponent<HUD>();
            // Nothing is built without a main container, and the later builders depend on that
            // check because they parent to hud.mainContainer.
            if (!hud || !hud.mainContainer)
            {
                return;
            }
            // The panel is anchored top-centre, hangs 18 px below the screen's top edge and
            // measures 520 by 68.
            panel = new GameObject("BazaarGauntletStatus", typeof(RectTransform), typeof(Image));
            RectTransform transform = (RectTransform)panel.transform;
            transform.SetParent(hud.mainContainer.transform, false);
            transform.pivot = new Vector2(0.5f, 1f);
            transform.anchorMin = transform.anchorMax = new Vector2(0.5f, 1f);
            transform.anchoredPosition = new Vector2(0f, -18f);
            transform.sizeDelta = new Vector2(520f, 68f);

            Image background = panel.GetComponent<Image>();
            background.color = new Color(0.025f, 0.035f, 0.055f, 0.76f);
            background.raycastTarget = false;

            // Text rows are stacked at y -4, -25 and -45. The status label shares the heading's
            // row and is right-aligned at the panel's right side.
            heading = Label(panel, "Round", new Vector2(12f, -4f), new Vector2(280f, 21f), 16f);
            hint = Label(panel, "Next", new Vector2(12f, -25f), new Vector2(496f, 17f), 12f);
            statusLabel = Label(panel, "Core", new Vector2(302f, -4f), new Vector2(206f, 21f), 16f);
            statusLabel.alignment = TextAlignmentOptions.TopRight;
            renownLabel = Label(panel, "Renown", new Vector2(12f, -45f), new Vector2(496f, 17f), 12f);
            renownLabel.color = new Color(0.91f, 0.75f, 0.42f);

            // The bar is anchored along the bottom edge with a width delta of 0, so its width is
            // the anchor span alone. Update moves anchorMax.x to the fill fraction, and the bar
            // stays 3 px tall.
            GameObject barObject = new GameObject("Core health", typeof(RectTransform), typeof(Image));
            barObject.transform.SetParent(panel.transform, false);
            RectTransform bar = (RectTransform)barObject.transform;
            bar.anchorMin = new Vector2(0f, 0f);
            bar.anchorMax = new Vector2(1f, 0f);
            bar.pivot = new Vector2(0f, 0f);
            bar.anchoredPosition = Vector2.zero;
            bar.sizeDelta = new Vector2(0f, 3f);
            progressBar = barObject.GetComponent<Image>();
            progressBar.color = new Color(0.35f, 0.83f, 1f);
            progressBar.raycastTarget = false;
            BuildCouncil(hud);
            BuildBrazierArrow(hud);
        }

        void BuildBrazierArrow(HUD hud)
        {
            // The target position is set once here and is never moved afterwards.
            brazierTarget = new GameObject("Brazier arrow target");
            brazierTarget.transform.position = GauntletShop.Position(GauntletShop.Ready);
            brazierArrow = new GameObject("Brazier direction", typeof(RectTransform));
            // The arrow starts inactive, and Update decides its visibility on each refresh.
            brazierArrow.SetActive(false);
            brazierArrow.transform.SetParent(hud.mainContainer.transform, false);
            PositionIndicator indicator = brazierArrow.AddComponent<PositionIndicator>();
            indicator.targetTransform = brazierTarget.transform;
            indicator.shouldRotateOutsideViewObject = true;
            // The marker is given this HUD so it reacts only to this HUD's own UI camera.
            brazierArrow.AddComponent<GauntletHudMarker>().Hud = hud;
            // Two arrows are built. The first (i = 0) becomes the indicator's on-screen object
            // with a fixed -90 degree rotation. The second becomes the off-screen object, and its
            // rotation is left to the indicator because shouldRotateOutsideViewObject is set.
            for (int i = 0; i < 2; i++)
            {
                GameObject arrow = new GameObject(i == 0 ? "On-screen arrow" : "Screen-edge arrow",
                    typeof(RectTransform), typeof(GauntletArrowGraphic), typeof(Outline));
                arrow.transform.SetParent(brazierArrow.transform, false);
                RectTransform rect = (RectTransform)arrow.transform;
                rect.sizeDelta = new Vector2(36f, 28f);
                GauntletArrowGraphic graphic = arrow.GetComponent<GauntletArrowGraphic>();
                graphic.color = new Color(1f, 0.82f, 0.3f);
                graphic.raycastTarget = false;
                Outline outline = arrow.GetComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
                outline.effectDistance = new Vector2(1.5f, -1.5f);
                if (i == 0)
                {
                    indicator.insideViewObject = arrow;
                    rect.localRotation = Quaternion.Euler(0f, 0f, -90f);
                }
                else
                {
                    indicator.outsideViewObject = arrow;
                }
            }
            // Every object under the arrow is put on the HUD's layer. The true argument includes
            // inactive objects, which is needed because brazierArrow itself is inactive at this
            // point.
            foreach (Transform transform in brazierArrow.GetComponentsInChildren<Transform>(true))
            {
                transform.gameObject.layer = hud.mainContainer.layer;
            }
        }

        /// <summary>
        /// Creates a top-left-anchored text object with ellipsis overflow. The name argument also
        /// picks the style, since only "Round", "Name" and "Title" come out bold. The font is
        /// borrowed from the first text object under the HUD, and the default font stays if none is
        /// found.
        /// </summary>
        TextMeshProUGUI Label(GameObject parent, string name, Vector2 position, Vector2 size, float fontSize)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform),
                typeof(TextMeshProUGUI));
            obj.transform.SetParent(parent.transform, false);
            RectTransform transform = (RectTransform)obj.transform;
            transform.pivot = new Vector2(0f, 1f);
            transform.anchorMin = transform.anchorMax = new Vector2(0f, 1f);
            transform.anchoredPosition = position;
            transform.sizeDelta = size;
            TextMeshProUGUI label = obj.GetComponent<TextMeshProUGUI>();
            label.fontSize = fontSize;
            label.color = Color.white;
            label.fontStyle = name == "Round" || name == "Name" || name == "Title" ?
                FontStyles.Bold : FontStyles.Normal;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.raycastTarget = false;

            TextMeshProUGUI prototype = GetComponent<HUD>().GetComponentInChildren<TextMeshProUGUI>();
            if (prototype && prototype.font)
            {
                label.font = prototype.font;
            }
            return label;
        }

        /// <summary>
        /// Creates a top-left-anchored image. The raycast flag controls whether the image can take
        /// pointer events, and only buttons and the council background pass true.
        /// </summary>
        static Image Box(GameObject parent, string name, Vector2 position, Vector2 size, Color color, bool raycast)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(parent.transform, false);
            RectTransform transform = (RectTransform)obj.transform;
            transform.pivot = new Vector2(0f, 1f);
            transform.anchorMin = transform.anchorMax = new Vector2(0f, 1f);
            transform.anchoredPosition = position;
            transform.sizeDelta = size;
            Image image = obj.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = raycast;
            return image;
        }

        /// <summary>
        /// Builds a Box to act as the button's target graphic and adds an MPButton whose click runs
        /// the given action. It then lays a centred label over the full button size. The image and
        /// label come back through out parameters so callers can restyle them later.
        /// </summary>
        MPButton Button(GameObject parent, string name, Vector2 position, Vector2 size, out Image image,
            out TextMeshProUGUI label, UnityAction action)
        {
            image = Box(parent, name, position, size, new Color(0.16f, 0.2f, 0.26f, 0.95f), true);
            image.gameObject.AddComponent<MPEventSystemLocator>();
            MPButton button = image.gameObject.AddComponent<MPButton>();
            button.targetGraphic = image;
            button.allowAllEventSystems = true;
            button.onClick.AddListener(action);
            label = Label(image.gameObject, "Label", new Vector2(0f, 0f), size, 12f);
            label.alignment = TextAlignmentOptions.Center;
            return button;
        }

        void BuildCouncil(HUD hud)
        {
            // The card starts hidden, and only Toggle opens it.
            council = new GameObject("BazaarGauntletWarCouncil", typeof(RectTransform), typeof(Image));
            council.SetActive(false);
            RectTransform transform = (RectTransform)council.transform;
            transform.SetParent(hud.mainContainer.transform, false);
            transform.pivot = new Vector2(0.5f, 1f);
            transform.anchorMin = transform.anchorMax = new Vector2(0.5f, 1f);
            // The card sits 92 px below the top, clear of the 68 px status panel that starts at 18
            // px. Its height grows by 44 per commander, so five commanders give 64 + 220 = 284.
            transform.anchoredPosition = new Vector2(0f, -92f);
            int count = GauntletCommandRoster.Commanders.Length;
            transform.sizeDelta = new Vector2(560f, 64f + count * 44f);

            Image background = council.GetComponent<Image>();
            background.color = new Color(0.02f, 0.03f, 0.045f, 0.9f);
            background.raycastTarget = true;
            // Give the card a canvas, ray target, event system, and the game's
            // existing cursor lifecycle so the buttons are interactive.
            council.AddComponent<Canvas>();
            council.AddComponent<GraphicRaycaster>();
            council.AddComponent<MPEventSystemLocator>();
            council.AddComponent<CursorOpener>();

            Label(council, "Title", new Vector2(14f, -8f), new Vector2(300f, 22f), 17f).text = "WAR COUNCIL";
            councilStatus = Label(council, "Status", new Vector2(14f, -32f), new Vector2(400f, 18f), 12f);
            councilStatus.color = new Color(0.91f, 0.75f, 0.42f);
            // The Close button spans x 446 to 546 inside the 560-wide card. Its image is
            // discarded, and clicking it calls Toggle(false).
            Button(council, "Close", new Vector2(446f, -10f), new Vector2(100f, 26f), out _, out TextMeshProUGUI closeLabel,
                () => Toggle(false));
            closeLabel.text = "Close";

            for (int i = 0; i < count; i++)
            {
                CommanderDef commander = GauntletCommandRoster.Commanders[i];
                // Rows start at -58 and step 44 apart with a height of 40, leaving a 4 px gap.
                // Commander 2 therefore sits at -146.
                float y = -58f - i * 44f;
                Row row = new Row { Commander = i };
                row.Background = Box(council, "Commander " + commander.Name, new Vector2(8f, y),
                    new Vector2(544f, 40f), new Color(0.07f, 0.09f, 0.12f, 0.85f), false);
                Box(row.Background.gameObject, "Banner", new Vector2(0f, 0f), new Vector2(5f, 40f),
                    new Color(commander.R, commander.G, commander.B), false);
                row.Tier = Label(row.Background.gameObject, "Tier", new Vector2(10f, -10f), new Vector2(30f, 20f), 14f);
                row.Tier.alignment = TextAlignmentOptions.Center;
                row.Tier.text = Numerals[commander.Tier - 1];
                row.Name = Label(row.Background.gameObject, "Name", new Vector2(44f, -3f), new Vector2(360f, 19f), 13f);
                row.Detail = Label(row.Background.gameObject, "Detail", new Vector2(44f, -21f), new Vector2(360f, 17f), 11f);
                row.Detail.color = new Color(0.7f, 0.78f, 0.84f);
                // The loop variable is copied because a C# for-loop variable is shared across
                // iterations. A lambda that captured i directly would see count for every button.
                int index = i;
                row.Action = Button(row.Background.gameObject, "Action", new Vector2(410f, -6f), new Vector2(126f, 28f),
                    out row.ButtonImage, out row.Label, () => CommanderPressed(index));
                rows.Add(row);
            }
            // Moves the whole card, including inactive children, onto the HUD's layer, just as for
            // the arrow.
            foreach (Transform child in council.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = hud.mainContainer.layer;
            }
        }

        LocalUser User => GetComponent<HUD>()?.localUserViewer;

        /// <summary>
        /// Closing or opening clears every pending discharge confirmation, so a reopened card never
        /// shows a stale "Confirm discharge". Resetting nextUpdate refreshes the rows at once.
        /// </summary>
        void Toggle(bool open)
        {
            if (!council)
            {
                return;
            }
            council.SetActive(open);
            foreach (Row row in rows)
            {
                row.ConfirmUntil = 0f;
            }
            nextUpdate = 0f;
        }

        /// <summary>
        /// For a living enlisted company, the first press only arms a 3-second window and returns
        /// silently, and a second press inside the window sends the request with true. For example,
        /// a press at t=10 arms until 13, a press at 12 sends it, and a press at 14 would re-arm
        /// until 17. Any other commander sends the request with false.
        /// </summary>
        void CommanderPressed(int commander)
        {
            GauntletController controller = GauntletController.Current;
            LocalUser user = User;
            if (!controller || user == null)
            {
                return;
            }
            GauntletCompanies.View companies = controller.Companies.For(user.cachedMaster);
            GauntletCompanies.CompanyView current = companies?.Companies.FirstOrDefault(value => value.Commander == commander);
            // Safe only because row indices match commander indices, as built in BuildCouncil.
            Row row = rows[commander];
            if (current != null && !current.Fallen)
            {
                if (Time.unscaledTime > row.ConfirmUntil)
                {
                    row.ConfirmUntil = Time.unscaledTime + 3f;
                    nextUpdate = 0f;
                    return;
                }
                row.ConfirmUntil = 0f;
                GauntletCompanies.Request(user, commander, true);
            }
            else
            {
                GauntletCompanies.Request(user, commander, false);
            }
            // The click sound plays only when a request is actually sent, never when the window is
            // merely armed.
            Util.PlaySound("Play_UI_menuClick", RoR2Application.instance.gameObject);
            nextUpdate = 0f;
        }

        void Update()
        {
            if (!panel)
            {
                return;
            }
            GauntletController gauntlet = GauntletController.Current;
            LocalUser user = User;
            // The key is checked every frame before the throttle so a press is not lost. Only the
            // HUD of the first local user reacts to it, so in split screen a single card toggles.
            if (gauntlet && council && user != null && user == LocalUserManager.GetFirstLocalUser() &&
                Pressed(GauntletConfig.CommandMenuKey.Value))
            {
                GameObject focused = user.eventSystem ? user.eventSystem.currentSelectedGameObject : null;
                // The key is ignored while a text input field has focus, so typing that letter
                // does not toggle the card.
                if (!focused || !focused.GetComponent<TMPro.TMP_InputField>())
                {
                    Toggle(!council.activeSelf);
                }
            }
            if (Time.unscaledTime < nextUpdate)
            {
                return;
            }
            // Limits the rest of Update to ten refreshes per second.
            nextUpdate = Time.unscaledTime + 0.1f;
            panel.SetActive(gauntlet && GauntletConfig.ShowHud.Value);
            // When the controller disappears or ShowHud is turned off, an open card is closed
            // together with the panel.
            if (council && (!gauntlet || !GauntletConfig.ShowHud.Value) && council.activeSelf)
            {
                Toggle(false);
            }
            if (brazierArrow)
            {
                // The arrow shows only while inside the castle, not shutting down, with the HUD
                // enabled and the phase at AwaitingExit.
                brazierArrow.SetActive(gauntlet && !gauntlet.ShuttingDown && gauntlet.Fortress.InCastle &&
                    GauntletConfig.ShowHud.Value &&
                    (NetworkServer.active ? gauntlet.Flow.Phase : gauntlet.RemotePhase) == GauntletPhase.AwaitingExit);
            }
            if (!gauntlet)
            {
                return;
            }
            // The server reads its authoritative Flow state, and clients read the Remote copies
            // the controller holds.
            bool onServer = NetworkServer.active;
            int visibleRound = onServer ? gauntlet.Flow.Round : gauntlet.RemoteRound;
            int visibleCycle = onServer ? gauntlet.Flow.Cycle : gauntlet.RemoteCycle;
            GauntletPhase phase = onServer ? gauntlet.Flow.Phase : gauntlet.RemotePhase;
            // Horde or Boss phases count as combat only after the fortress stops waiting for its
            // start.
            bool combat = !gauntlet.Fortress.WaitingForStart &&
                (phase == GauntletPhase.Horde || phase == GauntletPhase.Boss);
            bool bazaar = GauntletRounds.IsBazaar;
            // For example, horde with 12 of 40 defeated gives "HORDE 12/40", a boss quota of 3
            // gives "CHAMPIONS 1/3", and a quota of 1 gives "CHAMPION". Outside combat the checks
            // run in order: FinalDecision, then bazaar, then AwaitingExit, then preparation.
            string mode = combat
                ? (phase == GauntletPhase.Horde ? $"HORDE {gauntlet.Defeated}/{gauntlet.SpawnQuota}" :
                   gauntlet.SpawnQuota > 1 ? $"CHAMPIONS {gauntlet.Defeated}/{gauntlet.SpawnQuota}" : "CHAMPION")
                : (phase == GauntletPhase.FinalDecision ? "VICTORY" : bazaar ? "BAZAAR" :
                   phase == GauntletPhase.AwaitingExit ? "MERCHANTS OPEN" : "PREPARATION");
            // The round is padded to two digits, so round 7 reads "ROUND 07/" followed by the
            // rounds per cycle.
            heading.text = $"ROUND {visibleRound:00}/{GauntletPlan.RoundsPerCycle}  |  {mode}";
            // The horde cue appears once all enemies have spawned and at most five remain. With a
            // quota of 40, 40 spawned and 35 defeated, 5 remain, so the cue replaces the theme
            // name.
            hint.text = phase == GauntletPhase.AwaitingExit
                ? "Interact with the brazier to start the next round."
                : combat
                    ? (phase == GauntletPhase.Horde && gauntlet.Spawned >= gauntlet.SpawnQuota &&
                       gauntlet.SpawnQuota - gauntlet.Defeated <= 5
                        ? "Last enemies marked. Finish the horde."
                        : gauntlet.ThemeName)
                    : "Combat begins automatically after players arrive.";
            // Out of combat, a theme name beginning "Retrying " overrides every other hint.
            if (!combat && gauntlet.ThemeName.StartsWith("Retrying "))
            {
                hint.text = gauntlet.ThemeName + " - combat is paused until setup succeeds.";
            }
            // The cycle number is appended only from the second cycle on.
            if (visibleCycle > 1)
            {
                hint.text += $"  |  Cycle {visibleCycle}";
            }
            statusLabel.text = combat ? $"ENEMY LV {gauntlet.Run.ambientLevelFloor:0}" :
                phase == GauntletPhase.AwaitingExit ? gauntlet.ThemeName : "COLOSSEUM";
            // The fill is Defeated over SpawnQuota, clamped, and only during a horde: 12 of 40
            // gives 0.3. Otherwise the bar is full, and the quota check avoids dividing by zero.
            float fraction = combat && phase == GauntletPhase.Horde && gauntlet.SpawnQuota > 0
                ? Mathf.Clamp01((float)gauntlet.Defeated / gauntlet.SpawnQuota) : 1f;
            progressBar.rectTransform.anchorMax = new Vector2(fraction, 0f);
            // This gold colour replaces the blue set in Start on the very first refresh.
            progressBar.color = new Color(0.84f, 0.68f, 0.36f);
            // The view can be null when no user or master exists. In that case renown and active
            // fall back to 0, and capacity falls back to the controller's overall figure.
            GauntletCompanies.View companies = gauntlet.Companies.For(user?.cachedMaster);
            long renown = companies != null ? companies.Renown : 0L;
            int active = companies != null ? companies.Companies.Count(company => !company.Fallen) : 0;
            int capacity = companies != null ? companies.Capacity : gauntlet.Companies.Capacity;
            // Shows the main key of the configured shortcut, so the hint follows a rebinding.
            string menuKey = GauntletConfig.CommandMenuKey.Value.MainKey.ToString();
            renownLabel.text = $"RENOWN {renown:N0}   ·   COMPANIES {active}/{capacity}   ·   [{menuKey}] WAR COUNCIL";
            // Rows are rebuilt only while the card is open, which spares the hidden card's text
            // updates.
            if (council && council.activeSelf)
            {
                RefreshCouncil(gauntlet, companies, renown, active, capacity, visibleRound, visibleCycle, menuKey);
            }
        }

        /// <summary>
        /// Each row's button state is chosen in priority order: enlisted leads to discharge, then
        /// unavailable, then locked (showing its unlock round), then ranks full, and finally hire
        /// or rehire. Hire is clickable only if renown covers the cost, so with renown 900 and cost
        /// 1,000 the row shows a greyed "Hire 1,000".
        /// </summary>
        void RefreshCouncil(GauntletController owner, GauntletCompanies.View view, long renown,
            int active, int capacity, int round, int cycle, string key)
        {
            councilStatus.text = $"Renown {renown:N0}  ·  Companies {active}/{capacity}  ·  Earn renown from horde kills and champions. [{key}] closes.";
            foreach (Row row in rows)
            {
                CommanderDef commander = GauntletCommandRoster.Commanders[row.Commander];
                GauntletCompanies.CompanyView current = view?.Companies.FirstOrDefault(value => value.Commander == row.Commander);
                bool enlisted = current != null && !current.Fallen;
                bool fallen = current != null && current.Fallen;
                bool available = GauntletCompanies.Available(row.Commander, owner.Run);
                bool unlocked = GauntletCommandRoster.Unlocked(commander.Tier, round, cycle);
                row.Name.text = $"{commander.Name}  <size=11><color=#9fb3bf>{commander.LeaderName} + {commander.SquadSize} {commander.SquadName}</color></size>";
                NetworkInstanceId invalid = NetworkInstanceId.Invalid;
                // A living company whose first unit ID is valid counts as in the field. Its squad
                // figure counts the valid IDs after the first one. Units [x, a, invalid, b] with
                // SquadSize 4 show "2/4 squad".
                string live = enlisted && current.Units.Length > 0 && current.Units[0] != invalid
                    ? $"  ·  <color=#7fd38a>In the field, {current.Units.Skip(1).Count(unit => unit != invalid)}/{commander.SquadSize} squad</color>"
                    : enlisted ? "  ·  <color=#7fd38a>Marching with you</color>"
                    : fallen ? "  ·  <color=#d9785f>Commander fallen</color>" : "";
                row.Detail.text = commander.AbilityName + ": " + commander.AbilityText + live;
                string action;
                bool interactable;
                if (enlisted)
                {
                    interactable = true;
                    // Because arming resets nextUpdate, this label switches to "Confirm discharge"
                    // on the next frame and reverts once the 3 seconds pass.
                    action = Time.unscaledTime < row.ConfirmUntil ? "Confirm discharge" : "Discharge";
                }
                else if (!available)
                {
                    interactable = false; action = "Unavailable";
                }
                else if (!unlocked)
                {
                    interactable = false; action = "Round " + GauntletCommandRoster.UnlockRound(commander.Tier);
                }
                else if (active >= capacity)
                {
                    interactable = false; action = "Ranks full";
                }
                else
                {
                    interactable = renown >= commander.Cost;
                    action = (fallen ? "Rehire " : "Hire ") + commander.Cost.ToString("N0");
                }
                row.Action.interactable = interactable;
                row.Label.text = action;
                // Enlisted buttons are reddish, clickable ones gold, and the rest grey. Enlisted
                // rows also get a green-tinted background.
                row.ButtonImage.color = enlisted ? new Color(0.32f, 0.16f, 0.14f, 0.95f) :
                    interactable ? new Color(0.42f, 0.31f, 0.12f, 0.95f) : new Color(0.12f, 0.14f, 0.17f, 0.9f);
                row.Label.color = interactable ? Color.white : new Color(0.55f, 0.6f, 0.65f);
                row.Background.color = enlisted ? new Color(0.09f, 0.13f, 0.1f, 0.88f) :
                    new Color(0.07f, 0.09f, 0.12f, 0.85f);
            }
        }

        /// <summary>
        /// The panel, card and arrow are parented to the HUD container rather than to this object,
        /// and the target has no parent at all. Each of them must therefore be destroyed here, or
        /// it would outlive the component.
        /// </summary>
        void OnDestroy()
        {
            if (panel)
            {
                Destroy(panel);
            }
            if (council)
            {
                Destroy(council);
            }
            if (brazierArrow)
            {
                Destroy(brazierArrow);
            }
            if (brazierTarget)
            {
                Destroy(brazierTarget);
            }
        }
    }

    /// <summary>
    /// Hooks the UI camera's pre-cull event only while enabled, so the inactive arrow is never
    /// moved and no stale handler stays registered.
    /// </summary>
    internal sealed class GauntletHudMarker : MonoBehaviour
    {
        internal HUD Hud;

        void OnEnable()
        {
            UICamera.onUICameraPreCull += PlaceOnCanvas;
        }

        void OnDisable()
        {
            UICamera.onUICameraPreCull -= PlaceOnCanvas;
        }

        /// <summary>
        /// Runs only for the UI camera of this HUD's own camera rig. It projects the object's
        /// current position to screen space and then back onto the parent rectangle's plane. If
        /// that conversion fails, the position is left unchanged.
        /// </summary>
        void PlaceOnCanvas(UICamera camera)
        {
            if (!Hud || !camera || camera.cameraRigController != Hud.cameraRigController || !camera.camera)
            {
                return;
            }
            RectTransform parent = transform.parent as RectTransform;
            if (!parent)
            {
                return;
            }
            Camera uiCamera = camera.camera;
            Vector3 screen = uiCamera.WorldToScreenPoint(transform.position);
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, screen, uiCamera,
                out Vector3 world))
            {
                transform.position = world;
            }
        }
    }
}
