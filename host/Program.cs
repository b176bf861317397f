// The start. Plays the plug-in loader's part (lists the plug-ins, creates GauntletPlugin, steps
// frames) and the players' part (one command a line from standard input). The game's own
// behaviour lives in the stand-ins (stubs/), not here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BazaarGauntlet;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// Defaults are one player, the options menu plug-in listed as loaded, and a data folder under the
// system temp folder. "--players" is clamped to 1–4, so "--players 9" gives 4. A flag at the end
// with no value after it throws before anything starts.
int players = 1; bool options = true; string data = Path.Combine(Path.GetTempPath(), "ArenaGauntlet-host");
for (int i = 0; i < args.Length; i++)
    if (args[i] == "--players") players = Math.Clamp(int.Parse(args[++i]), 1, 4);
    else if (args[i] == "--no-options") options = false;
    else if (args[i] == "--data") data = Path.GetFullPath(args[++i]);
// Both folders are set before the plug-in component is added. Its config file sits under
// Paths.ConfigPath, which is <data>/BepInEx/config unless set elsewhere.
Application.persistentDataPath = Path.Combine(data, "persistent");
BepInEx.Paths.BepInExRootPath = Path.Combine(data, "BepInEx");
// These GUIDs go into Chainloader.PluginInfos without an instance. Anything that looks them up
// there finds them already loaded when the plug-in is created.
foreach (var dependency in new[] { "___riskofthunder.RoR2BepInExPack", "com.bepis.r2api.content_management", "com.bepis.r2api.prefab", "com.bepis.r2api.language", "com.bepis.r2api.networking", "com.bepis.r2api.recalculatestats" })
    Chainloader.Add(dependency, dependency, "1.49.0");
// With "--no-options" this GUID is never listed, so lookups of it in PluginInfos find nothing.
if (options) Chainloader.Add("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0");
// Both handlers are subscribed before the boot and the first step, so chat lines and game-over
// results from the earliest frames are printed too.
Chat.onMessage += line => Console.WriteLine("[chat] " + UIQuery.Plain(line));
RoR2.Run.onServerGameOver += (_, ending) => Console.WriteLine($"game over: {ending.cachedName} ({(ending.isWin ? "win" : "loss")})");
StubGame.Boot();
var loader = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(loader);
loader.AddComponent<GauntletPlugin>();
// The 0.1 s step runs three 1/30 s frames before the loaded plug-ins are printed.
Step(0.1f);
Console.WriteLine($"Loaded plug-ins: {string.Join(", ", Chainloader.PluginInfos.Keys)}. Data folder: {data}");

string line;
// One command is read per line until end of input or "quit". Blank lines and lines starting with
// "#" are skipped, and every other line is echoed with "> ". Commands act as player 1 unless
// prefixed with "as". An exception is printed as "error:" and the loop goes on.
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#')) continue;
    Console.WriteLine("> " + line);
    if (line == "quit") break;
    try { Run(1, line); }
    catch (Exception e) { Console.WriteLine("error: " + e.Message); }
}

// Each case reads its arguments from the text after the verb. Most cases step the engine briefly
// afterwards, so the command's effects show up in the next "ui" or "state".
void Run(int player, string command)
{
    var (verb, rest) = Split(command);
    switch (verb)
    {
        // "as" recurses with the rest of the line. For example, "as 2 kill 3" runs "kill 3" with
        // player 2 as the attacker.
        case "as": var (p, inner) = Split(rest); Run(int.Parse(p), inner); break;
        case "modes":
            for (int i = 0; i < GameModeCatalog.gameModeCount; i++)
            {
                var run = GameModeCatalog.GetGameModePrefabComponent((GameModeIndex)i);
                Console.WriteLine($"  {run.gameObject.name}: {Language.GetString(run.nameToken)}" + (run.userPickable ? "" : " (not selectable)"));
            }
            break;
        case "select":
            // A mode matches on its catalog name or its localized display name, ignoring case.
            // When nothing matches, the index is -1, which the next check rejects along with modes
            // that are not user-pickable.
            var index = Enumerable.Range(0, GameModeCatalog.gameModeCount).Select(i => (GameModeIndex)i).FirstOrDefault(i =>
                GameModeCatalog.GetGameModeName(i).Equals(rest, StringComparison.OrdinalIgnoreCase) || Language.GetString(GameModeCatalog.GetGameModePrefabComponent(i).nameToken).Equals(rest, StringComparison.OrdinalIgnoreCase), (GameModeIndex)(-1));
            if (index < 0 || !GameModeCatalog.GetGameModePrefabComponent(index).userPickable) { Console.WriteLine("no such selectable mode"); break; }
            CharacterSelectController.Open(index, players);
            // The lobby for the configured player count gets 1.1 s, which is 33 frames of 1/30 s.
            Step(1.1f);
            Console.WriteLine("selected " + GameModeCatalog.GetGameModeName(index));
            break;
        case "start":
            var lobby = Object.FindObjectOfType<CharacterSelectController>();
            if (!lobby) { Console.WriteLine("select a mode first"); break; }
            // The ready button's onClick is invoked directly, not through Press, so this path
            // skips the visibility and clickability checks that "click" reports on.
            lobby.readyButton.onClick.Invoke();
            Step(0.1f);
            break;
        // The invariant culture makes "0.5" parse the same under every system locale.
        case "step": Step(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)); break;
        case "ui": foreach (var text in UIQuery.VisibleTexts()) Console.WriteLine("  | " + text.Replace("\n", " / ")); break;
        case "click":
            // "click <text> #n" picks the n-th visible button whose label holds the text, for rows with equal labels.
            int mark = rest.LastIndexOf(" #", StringComparison.Ordinal);
            // Text after the last " #" is a 1-based index. For example, "click Buy #2" takes the
            // second visible button whose label contains "Buy", via ElementAtOrDefault(1). An
            // index past the count gives null and prints "no visible button".
            var button = mark < 0 ? UIQuery.FindButton(rest) : UIQuery.VisibleButtons().Where(b => UIQuery.LabelOf(b).Contains(rest[..mark], StringComparison.OrdinalIgnoreCase)).ElementAtOrDefault(int.Parse(rest[(mark + 2)..]) - 1);
            var label = button ? UIQuery.LabelOf(button).Replace("\n", " / ") : null; // the press may rebuild the screen and take the button with it
            Console.WriteLine(!button ? "no visible button " + rest : button.Press() ? "clicked " + label : "not clickable now: " + rest);
            Step(0.05f);
            break;
        case "type": Console.WriteLine(UIQuery.Type(null, rest) ? "typed" : "no input field"); Step(0.05f); break;
        // The key name is parsed ignoring case, so "escape" and "Escape" both work. An unknown
        // name throws and is printed as an error.
        case "key": Input.Press(Enum.Parse<KeyCode>(rest, true)); Step(0.05f); break;
        case "kill":
            var killer = Body(player);
            // Team members whose component is gone are mapped to null and dropped. Only living
            // bodies with a master and a health component count.
            var foes = TeamComponent.GetTeamMembers(TeamIndex.Monster).Select(t => t ? t.body : null).Where(b => b && b.master && b.healthComponent && b.healthComponent.alive).ToList();
            // "all" takes every foe. A number is capped at the foe count, so "kill 5" with 3 foes
            // kills 3.
            int count = rest == "all" ? foes.Count : Math.Min(foes.Count, int.Parse(rest));
            foreach (var body in foes.Take(count))
                body.healthComponent.TakeDamage(new DamageInfo { attacker = killer ? killer.gameObject : null, damage = 1e9f, position = body.corePosition, procCoefficient = 1f });
            Step(0.05f);
            Console.WriteLine($"killed {count} of {foes.Count} living enemies");
            break;
        // "die" takes an explicit player number and ignores "as". A player without a body does
        // nothing.
        case "die": var victim = Body(int.Parse(rest)); if (victim) victim.healthComponent.Suicide(); Step(0.05f); break;
        case "interact": Interact(player, rest); Step(0.1f); break;
        case "state": State(); break;
        default: Console.WriteLine("unknown command " + verb); break;
    }
}

// An open picker owned by this player's interactor is tried first, matching the text against
// option pickup names, even when the text is a number. If no option matches, a number picks the
// shop tag with that Slot and other text picks the first interactable whose Label contains it.
void Interact(int player, string what)
{
    var body = Body(player);
    var interactor = body ? body.GetComponent<Interactor>() : null;
    if (!interactor) { Console.WriteLine("player " + player + " has no living body"); return; }
    var picker = Object.FindObjectsOfType<PickupPickerController>().FirstOrDefault(p => p.currentInteractor == interactor && p.options.Length > 0);
    if (picker)
    {
        int option = Array.FindIndex(picker.options, o => PickupName(o.pickup.pickupIndex).Contains(what, StringComparison.OrdinalIgnoreCase));
        if (option >= 0) { picker.SubmitChoice(option); Console.WriteLine("chose " + PickupName(picker.options[option].pickup.pickupIndex)); return; }
    }
    GameObject target = int.TryParse(what, out int slot)
        ? Object.FindObjectsOfType<GauntletShopTag>().FirstOrDefault(t => t.Slot == slot)?.gameObject
        : Interactor.FindInteractables().FirstOrDefault(g => Label(g).Contains(what, StringComparison.OrdinalIgnoreCase));
    if (!target) { Console.WriteLine("nothing to interact with: " + what); return; }
    // The body is moved 1 m above the target before the interaction is attempted, wherever the
    // player stood.
    body.transform.position = target.transform.position + Vector3.up;
    interactor.AttemptInteraction(target);
    Console.WriteLine("used " + Label(target));
}

// The label is the object name, followed by the purchase display name, the pickup name and, for a
// shop tag, its slot and offer. For example: "name Display (slot 3: Offer, 25 costType)", with the
// cost only when there is a purchase component.
string Label(GameObject target)
{
    var purchase = target.GetComponent<PurchaseInteraction>();
    var pickup = target.GetComponent<GenericPickupController>();
    var slot = target.GetComponent<GauntletShopTag>();
    return target.name + (purchase ? " " + Language.GetString(purchase.displayNameToken) : "") + (pickup ? " " + PickupName(pickup.pickup.pickupIndex) : "")
        + (slot ? $" (slot {slot.Slot}: {PickupName(slot.Offer.pickupIndex)}" + (purchase ? $", {purchase.cost} {purchase.costType})" : ")") : "");
}

string PickupName(PickupIndex index)
{
    var def = PickupCatalog.GetPickupDef(index);
    var item = def != null ? ItemCatalog.GetItemDef(def.itemIndex) : null;
    var equipment = def != null ? EquipmentCatalog.GetEquipmentDef(def.equipmentIndex) : null;
    // An item name wins over an equipment name, then the pickup's internal name. An index with no
    // pickup def gives "none".
    return item ? item.name : equipment ? equipment.name : def?.internalName ?? "none";
}

void State()
{
    var owner = GauntletController.Current;
    // This line reads GauntletController.Current; the loop below then lists players in
    // PlayerCharacterMasterController.instances order. That is the same order Body uses, so
    // "player n" here is "as n" there.
    Console.WriteLine(owner ? $"  round {owner.Flow.Round}, cycle {owner.Flow.Cycle}, phase {owner.Flow.Phase}, spawned {owner.Spawned}/{owner.SpawnQuota}, defeated {owner.Defeated}" : "  no ArenaGauntlet run");
    int number = 1;
    foreach (var controller in PlayerCharacterMasterController.instances)
    {
        var master = controller.master;
        var inventory = master ? master.inventory : null;
        var items = inventory ? inventory.itemAcquisitionOrder.Select(i => $"{ItemCatalog.GetItemDef(i).name} x{inventory.GetItemCountPermanent(i)}") : Enumerable.Empty<string>();
        // Renown prints as 0 when there is no ArenaGauntlet run or no master.
        var view = owner && master ? owner.Companies.For(master) : null;
        var body = master ? master.GetBody() : null;
        Console.WriteLine($"  player {number++} {controller.networkUser?.userName}: {(body && body.healthComponent.alive ? "alive" : "down")}, money {(master ? master.money : 0)}, renown {view?.Renown ?? 0}, items [{string.Join(", ", items)}]");
    }
}

CharacterBody Body(int player)
{
    // Player numbers are 1-based. Out-of-range numbers and players without a master give null,
    // which the callers report as no body.
    var controller = PlayerCharacterMasterController.instances.ElementAtOrDefault(player - 1);
    return controller && controller.master ? controller.master.GetBody() : null;
}

static (string, string) Split(string text)
{
    int space = text.IndexOf(' ');
    // The text splits at the first space and the remainder is trimmed. "as 2 kill 3" gives ("as",
    // "2 kill 3"), and a single word gives an empty rest.
    return space < 0 ? (text, "") : (text[..space], text[(space + 1)..].Trim());
}

static void Step(float seconds)
{
    // Time advances in frames of at most 1/30 s, with a shorter last frame: 0.05 s runs 1/30 s
    // then 1/60 s. The 1e-4 margin stops float rounding from adding a tiny extra frame, so 0.1 s
    // runs exactly three.
    for (float t = 0; t < seconds - 1e-4f; t += 1f / 30f) EngineLoop.Step(Math.Min(1f / 30f, seconds - t));
}
