/*
 * Adds an "Arena career" button under each active character-select ready button, plus a large
 * overlay panel where a local player spends Glory, picks a starting loadout, sets the challenge
 * rank, buys cosmetics and reviews feats. Attach adds one menu component per active select
 * controller. Start builds the button and the panel shell. Each click changes the tab, slot, page
 * or search state and then calls Render, which clears the content area and rebuilds it from the
 * player's career. Every change to the career goes through Persist, which saves the career, sends
 * it to the network, and redraws the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using R2API;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System.Reflection;

namespace BazaarGauntlet;

/// <summary>
/// Lives on the CharacterSelectController's GameObject, so GetComponent calls here find that
/// controller and its MPEventSystemLocator.
/// </summary>
internal sealed class GauntletCareerMenu : MonoBehaviour {
    /// <summary>
    /// The optional item-stats plugin is looked up once, on first use. The result is null if the
    /// plugin is not loaded, has no instance, or lacks the expected type or method signature, and
    /// Describe then falls back to the game's own text.
    /// </summary>
    static readonly Lazy<MethodInfo> lookingGlass = new(() => {
        if (!Chainloader.PluginInfos.TryGetValue("droppod.lookingglass", out var info) || !info.Instance)
            return null;
        var type = info.Instance.GetType().Assembly.GetType("LookingGlass.ItemStatsNameSpace.ItemStats");
        return type?.GetMethod("GetItemDescription", new[] { typeof(ItemDef), typeof(int), typeof(CharacterMaster), typeof(bool), typeof(bool)});
    });
    /// <summary>
    /// The entry and panel are parented to the root canvas rather than to this object, which is why
    /// OnDestroy removes them by hand.
    /// </summary>
    GameObject entry, panel, content;
    TextMeshProUGUI title, subtitle;
    TMP_FontAsset font;
    readonly Vector3[] readyCorners = new Vector3[4];
    /// <summary>
    /// tab 0 to 4 picks a tab and 5 is the reset confirmation; slot 0 to 4 is an item slot and 5 is
    /// equipment; page indexes 24-entry pages of the item picker.
    /// </summary>
    int tab, slot, page;
    /// <summary>
    /// notice keeps the last save or reset message, and Render shows it under the subtitle until it
    /// is replaced.
    /// </summary>
    string search = "", notice = "";
    /// <summary>
    /// Null when no event system or local user is found; Update hides the whole menu in that case.
    /// </summary>
    LocalUser User => GetComponent<MPEventSystemLocator>()?.eventSystem?.localUser;
    GauntletCareer Career => GauntletMetaStore.For(User);

    /// <summary>
    /// Does nothing in headless batch mode or outside character selection. The component check
    /// makes repeated calls add at most one menu per controller.
    /// </summary>
    internal static void Attach() {
        if (Application.isBatchMode || !GauntletMetaNetwork.Selecting) return;
        foreach (var controller in UnityEngine.Object.FindObjectsOfType<CharacterSelectController>()) {
            if (controller.isActiveAndEnabled && !controller.GetComponent<GauntletCareerMenu>())
                controller.gameObject.AddComponent<GauntletCareerMenu>();
        }
    }

    /// <summary>
    /// Builds the entry button and the panel once, hides the panel, and leaves content to Render.
    /// </summary>
    void Start() {
        font = GetComponentInChildren<TextMeshProUGUI>()?.font;
        var canvas = GetComponentInParent<Canvas>();
        var root = canvas ? canvas.rootCanvas.gameObject : gameObject;
        // The entry is anchored at the parent's bottom-left corner with a top-center pivot, which
        // is the frame PlaceEntry's arithmetic assumes.
        entry = Box(root, "Arena career", Vector2.zero, new(300,36), new(.12f,.16f,.21f,.98f));
        var entryRect = (RectTransform)entry.transform;
        entryRect.anchorMin = entryRect.anchorMax = Vector2.zero;
        entryRect.pivot = new(.5f,1);
        var button = MakeButton(entry, "ARENA CAREER", Vector2.zero, new(300,36), () => {
            // The reset confirmation is never restored when the panel is reopened; the player
            // returns to the first tab instead.
            if (tab == 5) tab = 0;
            panel.SetActive(true); Render();
        });
        var fill = (RectTransform)button.transform;
        fill.anchorMin = Vector2.zero; fill.anchorMax = Vector2.one;
        fill.offsetMax = fill.offsetMin = Vector2.zero;
        var label = button.GetComponentInChildren<TextMeshProUGUI>().rectTransform;
        label.anchorMin = Vector2.zero; label.anchorMax = Vector2.one;
        label.offsetMin = new(8,4); label.offsetMax = new(-8,-4);

        panel = Box(root, "Arena career panel", Vector2.zero, new(1080,730), new(.025f,.035f,.05f,.99f));
        var panelRect = (RectTransform)panel.transform;
        panelRect.pivot = panelRect.anchorMin = panelRect.anchorMax = new(.5f,.5f);
        panelRect.anchoredPosition = Vector2.zero;
        // The panel gets its own canvas sorted at 100 so it draws over the select screen. The
        // nested canvas needs its own GraphicRaycaster to receive clicks.
        var ownCanvas = panel.AddComponent<Canvas>();
        ownCanvas.overrideSorting = true; ownCanvas.sortingOrder = 100;
        panel.AddComponent<GraphicRaycaster>(); panel.AddComponent<MPEventSystemLocator>(); panel.AddComponent<CursorOpener>();
        title = Label(panel, "ARENA CAREER", new(24,-18), new(850,34), 26);
        subtitle = Label(panel, "", new(24,-59), new(1020,46), 16);
        string[] tabs = { "PERMANENT UPGRADES", "STARTING LOADOUT", "ASCENSION", "TREASURY", "FEATS" };
        // selected copies i because a for-loop variable is shared by all closures; without the
        // copy, every tab button would set tab to 5.
        for (int i=0;i<5;i++){ int selected=i; MakeButton(panel,tabs[i],new(24+i*206,-115),new(198,38),()=>{tab=selected;page=0;Render();}); }
        MakeButton(panel,"CLOSE",new(946,-20),new(110,32),()=>panel.SetActive(false));
        // The content box is fully transparent, so Box turns off its raycast target and it never
        // blocks clicks to the buttons inside.
        content = Box(panel,"Career content",new(24,-170),new(1032,530),new(0,0,0,0));
        // Layer runs before the panel is hidden, while every child is still present, so all of
        // them get the controller's layer.
        Layer(entry);Layer(panel);panel.SetActive(false);
        PlaceEntry();
    }
    /// <summary>
    /// Runs every frame because the ready and unready buttons can swap or move. It also lifts any
    /// tooltip canvas above the panel: with the panel at 100, a tooltip canvas at 100 or lower is
    /// raised to 101.
    /// </summary>
    void LateUpdate() {
        if (entry && entry.activeSelf) PlaceEntry();
        var tooltip = panel && panel.activeSelf ? GetComponent<MPEventSystemLocator>()?.eventSystem?.currentTooltip : null;
        var canvas = tooltip ? tooltip.tooltipCenterTransform.GetComponentInParent<Canvas>()?.rootCanvas : null;
        if (canvas && canvas.sortingOrder <= (panel ? panel.GetComponent<Canvas>().sortingOrder : 0))
            canvas.sortingOrder = (panel ? panel.GetComponent<Canvas>().sortingOrder : 0) + 1;
    }
    void PlaceEntry() {
        if (!entry) return;
        var cs = GetComponent<CharacterSelectController>();
        // Follows whichever of the ready or unready buttons is currently shown. It falls back to
        // the ready button when the unready one is missing.
        var ready = cs.readyButton && cs.readyButton.gameObject.activeInHierarchy ? cs.readyButton : cs.unreadyButton;
        if (!ready) ready = cs.readyButton;
        var parent = entry.transform.parent as RectTransform;
        if (!ready || !parent) return;
        ((RectTransform)ready.transform).GetWorldCorners(readyCorners);
        var bottomLeft = parent.InverseTransformPoint(readyCorners[0]);
        var bottomRight = parent.InverseTransformPoint(readyCorners[3]);
        var rect = (RectTransform)entry.transform;
        // The entry matches the button's width. Local points are measured from the parent's pivot,
        // so subtracting xMin and yMin turns them into offsets from the bottom-left anchor. The
        // entry's top center then sits 8 units below the button.
        rect.sizeDelta = new(Mathf.Abs(bottomRight.x-bottomLeft.x),36);
        rect.anchoredPosition = new((bottomLeft.x+bottomRight.x)*.5f - parent.rect.xMin,
            Mathf.Min(bottomLeft.y,bottomRight.y) - parent.rect.yMin - 8);
    }
    /// <summary>
    /// New GameObjects start on the default layer. Copying the controller's layer to the whole
    /// subtree keeps the generated UI on the same layer as the select screen.
    /// </summary>
    void Layer(GameObject root) { foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = gameObject.layer; }
    void Update() {
        // Checked every frame, so the entry disappears and the panel closes as soon as selection
        // ends or the local user is lost.
        bool eligible = isActiveAndEnabled && GauntletMetaNetwork.Selecting && User != null;
        if (entry) entry.SetActive(eligible);
        if (!eligible && panel) panel.SetActive(false);
    }
    /// <summary>
    /// Top-left pivot and anchors make pos an offset from the parent's top-left corner, with
    /// negative y going down. Only visible (alpha above 0) boxes catch raycasts.
    /// </summary>
    GameObject Box(GameObject parent,string name,Vector2 pos,Vector2 size,Color color){var g=new GameObject(name,typeof(RectTransform),typeof(Image));g.transform.SetParent(parent.transform,false);var t=(RectTransform)g.transform;t.pivot=t.anchorMin=t.anchorMax=new(0,1);t.anchoredPosition=pos;t.sizeDelta=size;g.GetComponent<Image>().color=color;g.GetComponent<Image>().raycastTarget=color.a>0;return g;}
    /// <summary>
    /// Auto-sizing shrinks text to fit, down to three quarters of the requested size but never
    /// below 9. For example, 16 allows 12 to 16, and 9 stays fixed at 9.
    /// </summary>
    TextMeshProUGUI Label(GameObject parent,string text,Vector2 pos,Vector2 size,float pixels=16){var g=new GameObject("Text",typeof(RectTransform),typeof(TextMeshProUGUI));g.transform.SetParent(parent.transform,false);var t=(RectTransform)g.transform;t.pivot=t.anchorMin=t.anchorMax=new(0,1);t.anchoredPosition=pos;t.sizeDelta=size;var c=g.GetComponent<TextMeshProUGUI>();if(font)c.font=font;c.text=text;c.fontSize=pixels;c.color=Color.white;c.enableWordWrapping=true;c.overflowMode=TextOverflowModes.Ellipsis;c.raycastTarget=false;c.enableAutoSizing=true;c.fontSizeMin=Mathf.Max(9,pixels*.75f);c.fontSizeMax=pixels;return c;}
    /// <summary>
    /// allowAllEventSystems lets the button take clicks from any MP event system, not only the one
    /// it finds itself. Disabled buttons are still drawn but cannot be clicked.
    /// </summary>
    MPButton MakeButton(GameObject parent,string text,Vector2 pos,Vector2 size,UnityAction action,bool enabled=true){var box=Box(parent,text,pos,size,new(.13f,.18f,.24f,1));box.AddComponent<MPEventSystemLocator>();var b=box.AddComponent<MPButton>();b.targetGraphic=box.GetComponent<Image>();b.allowAllEventSystems=true;b.interactable=enabled;b.onClick.AddListener(action);var l=Label(box,text,new(8,-4),size-new Vector2(16,8),15);l.alignment=TextAlignmentOptions.Center;return b;}
    /// <summary>
    /// The career is sent to the network even when the save fails; only the notice text reflects
    /// the result.
    /// </summary>
    void Persist(){notice=GauntletMetaStore.Save(User)?"Saved. Applies when the next arena run begins.":"Save failed. Check the BepInEx log.";GauntletMetaNetwork.Submit(User);Render();}
    void Render(){
        // Destroy only takes effect at the end of the frame, so children are deactivated first to
        // keep stale widgets from showing or taking clicks alongside the rebuilt ones.
        foreach(Transform child in content.transform){child.gameObject.SetActive(false);UnityEngine.Object.Destroy(child.gameObject);}
        var c=Career;
        // With no career available, the old content stays cleared and no tab is drawn.
        if(c==null){subtitle.text="Career save unavailable. Your existing save has been preserved.";return;}
        title.text=$"ARENA CAREER    <color=#e8c06b>{c.Balance:N0} GLORY</color>";
        subtitle.text="Earn Glory for cleared rounds, even if the run ends in defeat, and once for each Feat. Standard clear: 20 Glory. Ascension clear: up to 50.\n"+notice;
        // Any tab value above 4 shows the reset confirmation.
        if(tab==0)Upgrades(c);else if(tab==1)Loadout(c);else if(tab==2)Challenges(c);else if(tab==3)Treasury(c);else if(tab==4)Labors(c);else ConfirmReset(c);
        // Layer runs again because Render has just created new children.
        Layer(content);
    }
    void Upgrades(GauntletCareer c){
        string[] descriptions={"Choose your starters, then unlock equipment, lunar items, reds, a fourth item and a fifth item.\nMaximum: five items + equipment, 21 loadout points, up to two reds. No Glory spent on run loadouts.",
            "Rank 1: start with a free Cinder Warband or Chitin Phalanx. Rank 2: one extra active company per player.\nRank 3: automatically restore the first fallen commander once per run. Company damage stays intact.",
            "Rank 1: one free WHITE item purchase each merchant break. Rank 2: choose WHITE or GREEN.\nYour free purchase is extra: it never uses the round's normal item purchase limits."};
        string[] names={"ARMORY","BARRACKS","PATRONAGE"};
        // The number of entries in a Costs row is the rank cap for that upgrade, and the cost of
        // the next rank sits at the current rank's index. Each upgrade row takes 145 units of
        // height.
        for(int i=0;i<3;i++){int choice=i;int level=GauntletMetaPolicy.Rank(c,i);float y=-i*145;
            Label(content,$"<color=#e8c06b>{names[i]}</color>   {level}/{GauntletMetaPolicy.Costs[i].Length}",new(4,y),new(780,30),23);
            Label(content,descriptions[i],new(4,y-38),new(790,88),17);
            // next of 0 marks the maximum rank. The unlock button works only below the maximum and
            // when the balance covers the cost; Persist runs only if Buy succeeds. After the loop,
            // 1 - Company switches between 0 and 1, and the company button needs at least one
            // Barracks rank.
            int next=level<GauntletMetaPolicy.Costs[i].Length?GauntletMetaPolicy.Costs[i][level]:0;MakeButton(content,next>0?$"UNLOCK\n{next} Glory":"MAXIMUM",new(834,y-22),new(190,74),()=>{if(GauntletMetaPolicy.Buy(c,choice))Persist();},next>0&&c.Balance>=next);}        MakeButton(content,"Opening company: "+(c.Company==0?"Cinder Warband":"Chitin Phalanx"),new(4,-453),new(410,38),()=>{c.Company=1-c.Company;Persist();},c.Barracks>0);
        // This does not reset anything yet; it only switches to the confirmation view.
        MakeButton(content,"<color=#ff8a80>RESET CAREER</color>",new(834,-453),new(190,38),()=>{tab=5;Render();});
        Label(content,"Permanent upgrades only affect ArenaGauntlet. Your Glory and choices are saved per local game profile.",new(4,-503),new(1000,25),15);}
    void ConfirmReset(GauntletCareer c){
        Label(content,"<color=#ff8a80>RESET ARENA CAREER?</color>",new(4,0),new(1020,40),27);
        Label(content,$"This permanently erases your career on this game profile:\n-  {c.Earned:N0} Glory earned ({c.Balance:N0} unspent)\n-  Armory {c.Armory}, Barracks {c.Barracks} and Patronage {c.Patronage} ranks\n-  Your chosen starting loadout and opening company\n-  {c.Cosmetics.Length} Treasury arena skins and decorations\n-  {c.Labors.Length} completed Feats (they can be earned again)\n-  Ascension unlocks (highest clear: "+(c.HighestClear<0?"None":c.HighestClear==0?"Standard":"Ascension "+c.HighestClear)+")\n\nThis cannot be undone.",new(4,-56),new(1020,220),20);
        MakeButton(content,"CANCEL",new(4,-300),new(300,48),()=>{tab=0;Render();});
        // A failed reset leaves the career as it was, yet the career is still sent to the network
        // and the panel returns to the first tab.
        MakeButton(content,"<color=#ff8a80>RESET CAREER</color>",new(320,-300),new(300,48),()=>{notice=GauntletMetaStore.Reset(User)?"Career reset. Earn Glory from cleared rounds to rebuild it.":"Reset failed. Your career was not changed. Check the BepInEx log.";tab=0;GauntletMetaNetwork.Submit(User);Render();});}
    void Loadout(GauntletCareer c){
        // With no Armory rank there is no loadout to edit, so only an explanation is shown.
        if(c.Armory==0){Label(content,"Unlock Armory I to choose your three starting items. Until then, you still receive three random white/green items.",new(5,-30),new(980,100),23);return;}
        int slots=GauntletMetaPolicy.Slots(c.Armory),cost=0,reds=0;
        // A negative category means the slot is empty or does not resolve, and it adds nothing.
        // Category 2 is counted as a red, and the picker uses that count to cap reds at two.
        for(int i=0;i<slots;i++){int category=GauntletMetaprogression.Category(GauntletMetaprogression.Resolve(c.Items[i],false));if(category>=0){cost+=GauntletMetaPolicy.Cost(category);if(category==2)reds++;}}
        var equipment=GauntletMetaprogression.Resolve(c.Equipment,true);int equipmentCategory=GauntletMetaprogression.Category(equipment);if(equipmentCategory>=0)cost+=GauntletMetaPolicy.Cost(equipmentCategory);
        Label(content,$"{cost}/{GauntletMetaPolicy.Budget(c.Armory)} loadout points  |  White 1 / Green 2 / Red 5 / Lunar 4 / Equipment 3 (lunar 4)\nBlank or unavailable item slots roll white/green. Enabled run drop pools decide eligibility; modded items are included.",new(4,0),new(1020,49),16);
        // If fewer slots exist than the remembered slot index, selection goes back to slot 0.
        // Equipment keeps its reserved index 5.
        if(slot>=slots&&slot!=5)slot=0;
        for(int i=0;i<slots;i++){int current=i;var p=GauntletMetaprogression.Resolve(c.Items[i],false);Describe(MakeButton(content,(slot==i?"> ":"")+(p==PickupIndex.none?$"ITEM {i+1}: RANDOM":Display(p)),new(i*172,-59),new(164,48),()=>{slot=current;page=0;Render();}),p);}
        Describe(MakeButton(content,(slot==5?"> ":"")+"EQUIPMENT",new(860,-59),new(164,48),()=>{slot=5;page=0;Render();}, c.Armory>=2),equipment);
        // Equipment is cleared to an empty string and items to null, matching the two fields'
        // types.
        MakeButton(content,"CLEAR SELECTED SLOT",new(0,-117),new(242,34),()=>{if(slot==5)c.Equipment="";else c.Items[slot]=null;Persist();});
        // NEXT does not check the page count; Render clamps page once the eligible list is known.
        MakeButton(content,"PREVIOUS",new(734,-117),new(140,34),()=>{page=Math.Max(0,page-1);Render();});MakeButton(content,"NEXT",new(884,-117),new(140,34),()=>{page++;Render();});
        var searchBox=Box(content,"Search",new(258,-117),new(460,34),new(.07f,.1f,.14f,1));
        var searchLabel=Label(searchBox,search,new(8,-3),new(442,28),16);
        var input=searchBox.AddComponent<TMP_InputField>();input.textViewport=(RectTransform)searchBox.transform;input.textComponent=searchLabel;input.text=search;
        // An unchanged value is ignored so that ending an edit does not rebuild the panel. The
        // rebuild destroys this field and makes a new one that starts with the saved search text.
        input.onEndEdit.AddListener(value=>{if(search==value)return;search=value;page=0;Render();});
        // The grey placeholder is a separate label that is only created while the search is empty.
        if(string.IsNullOrEmpty(search))Label(searchBox,"Search items...",new(8,-3),new(442,28),16).color=new(.6f,.65f,.7f);
        var source=new List<PickupIndex>();
        if(slot==5)foreach(var e in EquipmentCatalog.allEquipment)source.Add(PickupCatalog.FindPickupIndex(e));else foreach(var it in ItemCatalog.allItems)source.Add(PickupCatalog.FindPickupIndex(it));
        // Entries must have a valid category allowed at the current Armory rank, and their display
        // name must contain the search text, ignoring case. An empty search matches everything,
        // because IndexOf with an empty string returns 0.
        var eligible=source.Where(p=>{int v=GauntletMetaprogression.Category(p);return v>=0&&GauntletMetaPolicy.Allowed(c.Armory,v)&&Display(p).IndexOf(search,StringComparison.OrdinalIgnoreCase)>=0;}).OrderBy(Display).ToArray();
        // Caps page at the last full or partial page. With 30 entries, (30-1)/24 gives 1. With
        // none, (0-1)/24 truncates to 0.
        page=Math.Min(page,Math.Max(0,(eligible.Length-1)/24));
        // The selected slot's current pick is refunded in the budget check, so replacing it is
        // measured against the points it frees.
        int selected=GauntletMetaprogression.Category(slot==5?equipment:GauntletMetaprogression.Resolve(c.Items[slot],false));int selectedCost=selected>=0?GauntletMetaPolicy.Cost(selected):0;
        // Example: a budget of 21, a total of 12 that includes a 2-point pick in this slot, and a
        // 5-point candidate give 12-2+5=15, so it is allowed. A red is blocked when two reds are
        // already held, unless this slot holds one of them.
        for(int i=0;i<24 && page*24+i<eligible.Length;i++){var p=eligible[page*24+i];int category=GauntletMetaprogression.Category(p);int pointCost=GauntletMetaPolicy.Cost(category);bool canChoose=cost-selectedCost+pointCost<=GauntletMetaPolicy.Budget(c.Armory)&&(category!=2||reds-(selected==2?1:0)<2);
            // Four columns 258 units apart and rows 55 apart. For example, i=5 goes to x 258, y
            // -219.
            var button=MakeButton(content,$"{Display(p)}\n{pointCost} point{(pointCost==1?"":"s")}",new(i%4*258,-164-i/4*55),new(250,49),()=>{if(slot==5)c.Equipment=GauntletMetaprogression.Name(p);else c.Items[slot]=GauntletMetaprogression.Name(p);Persist();},canChoose);
            Describe(button,p);
            var icon=PickupCatalog.GetPickupDef(p)?.iconTexture;
            // The icon sits at the left middle of the button, and the label is pushed 42 units
            // right and narrowed to 200 to make room.
            if(icon){var image=new GameObject("Pickup icon",typeof(RectTransform),typeof(RawImage));image.transform.SetParent(button.transform,false);var iconRect=(RectTransform)image.transform;iconRect.pivot=iconRect.anchorMin=iconRect.anchorMax=new(0,.5f);iconRect.anchoredPosition=new(4,0);iconRect.sizeDelta=new(34,34);image.GetComponent<RawImage>().texture=icon;image.GetComponent<RawImage>().raycastTarget=false;
                var text=button.GetComponentInChildren<TextMeshProUGUI>();text.rectTransform.anchoredPosition=new(42,-4);text.rectTransform.sizeDelta=new(200,41);}
        }
        // (n+23)/24 rounds the page count up, so 30 entries show 2 pages; 0 entries still show 1.
        Label(content,$"Page {page+1} / {Math.Max(1,(eligible.Length+23)/24)}   |   {eligible.Length} eligible catalog entries",new(4,-504),new(1020,24),15);
    }
    /// <summary>
    /// Also serves as the sort key and search target, so a missing definition sorts and matches as
    /// "Unavailable".
    /// </summary>
    static string Display(PickupIndex p){var d=PickupCatalog.GetPickupDef(p);return d!=null?Language.GetString(d.nameToken):"Unavailable";}
    /// <summary>
    /// Items first try the plugin's static method with a count of 1, no master and both flags
    /// false. Any exception is logged, and the game's description is used instead, with the pickup
    /// text taking over when the description token is invalid.
    /// </summary>
    static void Describe(MPButton button,PickupIndex p){var d=PickupCatalog.GetPickupDef(p);if(d==null)return;
        var item=ItemCatalog.GetItemDef(d.itemIndex);var equipment=EquipmentCatalog.GetEquipmentDef(d.equipmentIndex);string text=null;
        if(item){try{text=lookingGlass.Value?.Invoke(null,new object[]{item,1,null,false,false}) as string;}catch(Exception e){GauntletPlugin.Log.LogWarning("LookingGlass item stats unavailable; showing the native description. "+e);}
            text??=Language.GetString(Language.IsTokenInvalid(item.descriptionToken)?item.pickupToken:item.descriptionToken);}
        else if(equipment)text=Language.GetString(Language.IsTokenInvalid(equipment.descriptionToken)?equipment.pickupToken:equipment.descriptionToken)+$"\n\nCooldown: {equipment.cooldown:0.#}s";
        if(text==null)return;
        // When a pickup has neither an item nor an equipment definition, text stays null and no
        // tooltip is added.
        button.gameObject.AddComponent<TooltipProvider>().SetContent(new(){titleToken=d.nameToken,titleColor=d.darkColor,overrideBodyText=text});}
    void Challenges(GauntletCareer c) {
        bool host = GauntletMetaNetwork.IsHost(User);
        // The host sees and edits their own rank. Other players see the rank received over the
        // network, and the rank buttons below stay disabled for them.
        int rank = host ? c.Ascension : GauntletMetaNetwork.RemoteAscension;
        Label(content, "ASCENSION " + rank + (rank == 0 ? "  —  STANDARD ARENA" : ""), new(4,0), new(1020,38), 27);
        Label(content, "The host chooses the challenge for the party. Clear Standard to unlock Ascension I, then clear each rank to unlock the next.\nProgression stays powerful in Standard. Ascension is optional and keeps the same ten rounds and horde population caps.", new(4,-49), new(1020,73), 18);
        for (int i = 0; i <= 6; i++) {
            // Ranks open up to one past the highest clear, capped at 6. A HighestClear of -1
            // (none) opens only Standard; 0 opens Standard and Ascension 1.
            int level = i; bool unlocked = i <= Math.Min(6, c.HighestClear + 1);
            // Four buttons per row, so i=4 starts the second row at x 0, y -193.
            MakeButton(content, i == 0 ? "STANDARD" : "ASCENSION " + i, new(i % 4 * 258, -140 - i / 4 * 53), new(250,44), () => { c.Ascension = level; Persist(); }, host && unlocked);
        }
        string[] effects = { "Current arena balance. A full clear earns 20 Glory.",
            "Champions +30% health, hordes +10% health, all enemies +10% damage. No arena strikes. Full clear: 25 Glory.",
            "Champions +60% health, hordes +20% health, all enemies +20% damage. One marked strike every 18 seconds. Full clear: 30 Glory.",
            "Champions +100% health, hordes +30% health, all enemies +30% damage. One marked strike every 15 seconds. Full clear: 35 Glory.",
            "Champions +150% health, hordes +40% health, all enemies +40% damage. Two marked strikes every 12 seconds. Ordinary champion encounters add one more champion. Full clear: 40 Glory.",
            "Champions +220% health, hordes +50% health, all enemies +50% damage. Two marked strikes every 12 seconds. Ordinary champion encounters add one more champion. Full clear: 45 Glory.",
            "Champions +300% health, hordes +60% health, all enemies +70% damage. Three marked strikes every 9 seconds. Ordinary champion encounters add one more champion. Full clear: 50 Glory." };
        Label(content, effects[rank] + "\n\nMarked strikes give 2.5 seconds to move. They stop during shopping. Additional health is additive with existing encounter bonuses.\n\nHighest clear: " + (c.HighestClear < 0 ? "None" : c.HighestClear == 0 ? "Standard" : "Ascension " + c.HighestClear) + ". Your existing game difficulty still applies.", new(4,-274), new(1016,220), 21);
    }
    void Treasury(GauntletCareer c) {
        // A cosmetic costs 50 Glory. Buying is also blocked once 32 cosmetics are owned.
        var catalog=GauntletCosmetics.Catalog;int price=GauntletMetaPolicy.CosmeticCost;bool canBuy=c.Balance>=price&&c.Cosmetics.Length<GauntletMetaPolicy.MaxCosmetics;
        Label(content,$"Cosmetic skins and decorations for the colosseum. {price} Glory each, kept permanently. They never change gameplay.\n"+(GauntletMetaNetwork.IsHost(User)?"Everyone in your run sees your choices.":"Everyone sees the host's choices. Yours show when you host."),new(4,0),new(1020,49),17);
        if(catalog.Skins.Length+catalog.Decor.Length==0){Label(content,"No arena styles are available yet. They will arrive in a future update.",new(4,-80),new(1020,40),21);return;}
        Label(content,"<color=#e8c06b>ARENA SKIN</color>",new(4,-62),new(1020,30),23);
        // An empty-Id default skin is placed first and always counts as owned, so the player can
        // switch back without buying.
        var skins=new[]{new GauntletCosmetic{Id="",Name="Default arena"}}.Concat(catalog.Skins).ToArray();
        for(int i=0;i<skins.Length;i++){var skin=skins[i];bool owned=skin.Id==""||c.Cosmetics.Contains(skin.Id);bool selected=c.Skin==skin.Id;
            // Clicking an unowned skin buys it first; it is selected and saved only if the
            // purchase succeeds. The skin already in use cannot be clicked.
            MakeButton(content,skin.Name+"\n"+(selected?"SELECTED":owned?"SELECT":$"BUY {price} Glory"),new(i%4*258,-100-i/4*55),new(250,49),()=>{if(owned||GauntletMetaPolicy.BuyCosmetic(c,skin.Id)){c.Skin=skin.Id;Persist();}},!selected&&(owned||canBuy));}
        // Decorations start below the skin rows, with the row count rounded up. For 5 skins,
        // (5+3)/4 gives 2 rows, so decorY is -100-110-12 = -222.
        float decorY=-100-((skins.Length+3)/4)*55-12;
        if(catalog.Decor.Length>0)Label(content,"<color=#e8c06b>DECORATIONS</color>",new(4,decorY),new(1020,30),23);
        for(int i=0;i<catalog.Decor.Length;i++){var item=catalog.Decor[i];bool owned=c.Cosmetics.Contains(item.Id);bool shown=c.Decor.Contains(item.Id);
            // A click buys the decoration if needed and then flips whether it is shown. Nothing is
            // saved unless both steps succeed.
            MakeButton(content,item.Name+"\n"+(shown?"SHOWN":owned?"HIDDEN":$"BUY {price} Glory"),new(i%4*258,decorY-38-i/4*55),new(250,49),()=>{if((owned||GauntletMetaPolicy.BuyCosmetic(c,item.Id))&&GauntletMetaPolicy.ShowDecor(c,item.Id,!shown))Persist();},owned||canBuy);}}
    void Labors(GauntletCareer c) {
        // Each feat tuple is read as id, title, description and Glory reward. A feat counts as
        // done when its id is in the career's list.
        var feats=GauntletMetaPolicy.Labors;int done=feats.Count(l=>c.Labors.Contains(l.id));
        Label(content,$"FEATS OF THE ARENA    <color=#e8c06b>{done}/{feats.Length} complete</color>",new(4,0),new(1020,34),25);
        Label(content,"Feats of the arena. Each pays its Glory once, as soon as you achieve it. \"In one run\" counts must be reached within a single run.",new(4,-36),new(1020,24),16);
        // Feat cards sit in two columns 518 apart and rows 76 apart, with a green fill for
        // completed feats.
        for(int i=0;i<feats.Length;i++){var l=feats[i];bool completed=c.Labors.Contains(l.id);var card=Box(content,l.name,new(i%2*518,-68-i/2*76),new(510,70),completed?new(.13f,.2f,.11f,1):new(.08f,.11f,.15f,1));
            Label(card,(completed?"<color=#9be37a>COMPLETE</color>   ":$"<color=#e8c06b>+{l.reward} Glory</color>   ")+l.name,new(10,-6),new(490,26),19);
            Label(card,l.what,new(10,-34),new(490,32),15);}
    }
    /// <summary>
    /// The entry and panel are not children of this object, so disabling this component would not
    /// hide them on its own.
    /// </summary>
    void OnDisable(){if(entry)entry.SetActive(false);if(panel)panel.SetActive(false);}
    /// <summary>
    /// Both objects live under the root canvas, so they would outlive this component unless
    /// destroyed here.
    /// </summary>
    void OnDestroy(){if(entry)UnityEngine.Object.Destroy(entry);if(panel)UnityEngine.Object.Destroy(panel);}
}
