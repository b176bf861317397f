// Stand-in for the game's content and entry (the game is not available here): StubGame.Boot makes the world's
// content (survivor, monster bodies, masters and their spawn cards, the engineer turret, the run prefabs with the
// wave-mode ward, fog and wave, effects, shader and textures, the scenes) and registers it under the game's asset
// keys; StartRun starts a run of a mode prefab with N players; LoadStage builds a stage's objects by scene name.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Navigation;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    /// <summary>
    /// Boot runs once per process because of the booted flag, and StartRun calls it first. Key
    /// looks for a field of that name on the types in the RoR2BepInExPack.GameAssetPathsBetter
    /// namespace and uses the field name itself when no such field holds a non-empty string. Decks
    /// keep only the cards that resolve, so the chest card is left out if no Chest1 prefab was
    /// registered before Boot. PlayerMasterPrefab writes the chosen body onto the one shared player
    /// master prefab on each call, so the prefab must be used before the next user's call.
    /// </summary>
    public enum SurvivorIndex { None = -1 }
    public partial class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string cachedName = "", displayNameToken = "", descriptionToken = "";
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
        public bool hidden;
    }
    public static partial class SurvivorCatalog
    {
        static readonly List<SurvivorDef> defs = new();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => defs;
        public static int survivorCount => defs.Count;
        public static SurvivorDef Register(SurvivorDef def) { if (!defs.Contains(def)) { def.survivorIndex = (SurvivorIndex)defs.Count; defs.Add(def); } return def; }
        public static SurvivorDef GetSurvivorDef(SurvivorIndex survivorIndex) => survivorIndex >= 0 && (int)survivorIndex < defs.Count ? defs[(int)survivorIndex] : null;
        public static SurvivorDef FindSurvivorDefFromBody(GameObject characterBodyPrefab) => characterBodyPrefab ? defs.FirstOrDefault(d => d.bodyPrefab == characterBodyPrefab) : null;
        public static SurvivorDef FindSurvivorDef(string cachedName) => defs.FirstOrDefault(d => d.cachedName == cachedName);
    }

    public static partial class StubGame
    {
        static bool booted;
        // Stand-in only: optional seed and rule book of the next run (the host's settings).
        public static ulong? nextSeed;
        public static RuleBook pendingRuleBook;
        public static GameObject classicRunPrefab, infiniteTowerRunPrefab, playerMasterPrefab;
        public static SurvivorDef defaultSurvivor;
        // Stand-in only: the body a user plays (the character select may set it); the default survivor otherwise.
        public static readonly Dictionary<NetworkUser, SurvivorDef> survivorChoices = new();
        static readonly Dictionary<string, Action<SceneDef>> stageBuilders = new();
        static readonly List<GameObject> bodies = new();

        static string Key(string field) => typeof(StubGame).Assembly.GetTypes().Where(t => t.Namespace == "RoR2BepInExPack.GameAssetPathsBetter")
            .Select(t => t.GetField(field)?.GetValue(null) as string).FirstOrDefault(k => !string.IsNullOrEmpty(k)) ?? field;
        static T Register<T>(string field, T asset) where T : UnityEngine.Object { Addressables.Register(Key(field), asset); return asset; }
        static void Text(string token, string text) => Language.Strings.TryAdd(token, text);

        public static void Boot()
        {
            if (booted) return;
            booted = true;
            ItemsContent.Boot();
            var pack = new ContentPack { identifier = "RoR2.BaseContent" };
            ContentManager.allLoadedContentPacks.Add(pack);

            var commando = Body("CommandoBody", "COMMANDO_BODY_NAME", "Commando", 110, 33, 12, 7, 0, HullClassification.Human, false, false, .5f);
            commando.AddComponent<Interactor>();
            defaultSurvivor = ScriptableObject.CreateInstance<SurvivorDef>();
            defaultSurvivor.name = defaultSurvivor.cachedName = "Commando"; defaultSurvivor.bodyPrefab = defaultSurvivor.displayPrefab = commando; defaultSurvivor.displayNameToken = "COMMANDO_BODY_NAME";
            SurvivorCatalog.Register(defaultSurvivor);
            var huntress = Body("HuntressBody", "HUNTRESS_BODY_NAME", "Huntress", 90, 27, 12, 7, 0, HullClassification.Human, false, false, .5f);
            huntress.AddComponent<Interactor>();
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = survivor.cachedName = "Huntress"; survivor.bodyPrefab = survivor.displayPrefab = huntress; survivor.displayNameToken = "HUNTRESS_BODY_NAME";
            SurvivorCatalog.Register(survivor);
            playerMasterPrefab = Master("PlayerMaster", commando, 0, false);
            playerMasterPrefab.AddComponent<PlayerCharacterMasterController>();

            // The monsters: (card, body, display name, health, damage, speed, armor, cost, hull, champion, flying, reach).
            var knurl = ScriptableObject.CreateInstance<ExplicitPickupDropTable>();
            knurl.name = "dtBossKnurl"; knurl.pickupEntries = new[] { new ExplicitPickupDropTable.PickupDefEntry { pickupDef = RoR2Content.Items.Knurl, pickupWeight = 1 } };
            var monsters = new (string card, string body, string display, float hp, float dmg, float speed, float armor, int cost, HullClassification hull, bool champion, bool flying, float reach)[]
            {
                ("cscBeetle", "BeetleBody", "Beetle", 80, 12, 6, 0, 10, HullClassification.Human, false, false, 4),
                ("cscLemurian", "LemurianBody", "Lemurian", 80, 11, 8, 0, 11, HullClassification.Human, false, false, 20),
                ("cscLesserWisp", "WispBody", "Lesser Wisp", 35, 3.5f, 10, 0, 10, HullClassification.Human, false, true, 25),
                ("cscGolem", "GolemBody", "Stone Golem", 480, 20, 5, 20, 40, HullClassification.Golem, false, false, 30),
                ("cscGreaterWisp", "GreaterWispBody", "Greater Wisp", 750, 15, 5, 0, 200, HullClassification.Golem, false, true, 40),
                ("cscBell", "BellBody", "Brass Contraption", 840, 15, 4, 15, 80, HullClassification.Golem, false, true, 40),
                ("cscLemurianBruiser", "LemurianBruiserBody", "Elder Lemurian", 720, 20, 8, 20, 80, HullClassification.Golem, false, false, 25),
                ("cscClayBruiser", "ClayBruiserBody", "Clay Templar", 1400, 22, 7, 20, 130, HullClassification.Golem, false, false, 30),
                ("cscClayGrenadier", "ClayGrenadierBody", "Clay Apothecary", 350, 12, 7, 0, 40, HullClassification.Human, false, false, 30),
                ("cscLunarGolem", "LunarGolemBody", "Lunar Chimera", 1800, 18, 7, 20, 150, HullClassification.Golem, false, false, 30),
                ("cscLunarExploder", "LunarExploderBody", "Lunar Chimera (Exploder)", 500, 15, 9, 0, 40, HullClassification.Human, false, false, 4),
                ("cscRoboBallMini", "RoboBallMiniBody", "Solus Probe", 130, 8, 8, 0, 35, HullClassification.Human, false, true, 25),
                ("cscBeetleGuardAlly", "BeetleGuardAllyBody", "Beetle Guard", 480, 16, 7, 20, 60, HullClassification.Golem, false, false, 6),
                ("cscNullifierAlly", "NullifierAllyBody", "Void Reaver", 1200, 20, 6, 20, 150, HullClassification.Golem, false, false, 30),
                ("cscVoidJailerAlly", "VoidJailerAllyBody", "Void Jailer", 2200, 12, 7, 20, 450, HullClassification.Golem, false, false, 30),
                ("cscRoboBallBoss", "RoboBallBossBody", "Solus Control Unit", 2500, 15, 7, 20, 800, HullClassification.Golem, true, true, 40),
                ("cscTitanGolemPlains", "TitanGolemBody", "Stone Titan", 2100, 40, 5, 20, 600, HullClassification.BeetleQueen, true, false, 40),
                ("cscBeetleQueen", "BeetleQueen2Body", "Beetle Queen", 2100, 25, 6, 20, 600, HullClassification.BeetleQueen, true, false, 30),
                ("cscVagrant", "VagrantBody", "Wandering Vagrant", 2100, 20, 6, 15, 600, HullClassification.Golem, true, true, 40),
                ("cscVoidMegaCrabAlly", "VoidMegaCrabAllyBody", "Void Devastator", 5000, 30, 6, 20, 1200, HullClassification.BeetleQueen, true, false, 40),
                ("cscBrother", "BrotherBody", "Mithrix", 1000, 16, 15, 20, 3000, HullClassification.Human, true, false, 8),
                ("cscScavLunar1", "ScavLunar1Body", "Kipkip the Gentle", 3800, 4, 8, 20, 3000, HullClassification.BeetleQueen, true, false, 30),
            };
            foreach (var m in monsters)
            {
                string token = m.body.Replace("Body", "").ToUpperInvariant() + "_BODY_NAME";
                var body = Body(m.body, token, m.display, m.hp, m.hp * .3f, m.dmg, m.speed, m.armor, m.hull, m.champion, m.flying, m.hull == HullClassification.Human ? .5f : m.hull == HullClassification.Golem ? 1.5f : 3f);
                var rewards = body.AddComponent<DeathRewards>();
                if (m.champion) rewards.bossDropTable = knurl;
                var master = Master(m.card.Substring(3) + "Master", body, m.reach, true);
                var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
                card.name = m.card; card.prefab = master; card.hullSize = m.hull; card.directorCreditCost = m.cost;
                card.nodeGraphType = m.flying ? MapNodeGroup.GraphType.Air : MapNodeGroup.GraphType.Ground; card.forbiddenFlags = NodeFlags.NoCharacterSpawn;
                Register(m.card + "_asset", card);
            }
            pack.bodyPrefabs.AddRange(bodies);
            var chest = Addressables.LoadAssetAsync<GameObject>(Key("Chest1_prefab")).WaitForCompletion();
            if (chest)
            {
                var chestCard = ScriptableObject.CreateInstance<InteractableSpawnCard>();
                chestCard.name = "iscChest1"; chestCard.prefab = chest; chestCard.directorCreditCost = 15; chestCard.forbiddenFlags = NodeFlags.NoChestSpawn;
                Register("iscChest1_asset", chestCard);
            }

            var turretBody = Body("EngiTurretBody", "ENGITURRET_BODY_NAME", "Engineer Turret", 130, 39, 16, 0, 0, HullClassification.Human, false, false, 1f);
            turretBody.AddComponent<Rigidbody>();
            Register("EngiTurretBody_prefab", turretBody);
            Register("EngiTurretMaster_prefab", Master("EngiTurretMaster", turretBody, 45, true));

            foreach (var name in new[] { "OmniExplosionVFX", "LightningStrikeImpact" }) Register(name + "_prefab", GameObject.CreatePrefab(name));
            Register("HGStandard_shader", Shader.Find("Hopoo Games/Deferred/Standard"));
            Register("texGPGrassTerrain_png", new Texture2D(256, 256) { name = "texGPGrassTerrain" });
            Register("texGPGrassTerrainNormal_png", new Texture2D(256, 256) { name = "texGPGrassTerrainNormal" });
            var portal = GameObject.CreatePrefab("PortalShop", typeof(NetworkIdentity), typeof(SceneExitController));
            portal.GetComponent<SceneExitController>().destinationScene = null;
            Register("PortalShop_prefab", portal);

            var plains = Scene("golemplains", "MAP_GOLEMPLAINS_TITLE", "Titanic Plains", SceneType.Stage, 1);
            var roost = Scene("blackbeach", "MAP_BLACKBEACH_TITLE", "Distant Roost", SceneType.Stage, 1);
            var bazaar = Scene("bazaar", "MAP_BAZAAR_TITLE", "Hidden Realm: Bazaar Between Time", SceneType.Intermission, 0);
            var stages = ScriptableObject.CreateInstance<SceneCollection>();
            stages.name = "sgStage1"; stages.SetSceneEntries(new[] { new SceneCollection.SceneEntry { sceneDef = plains, weight = 1 }, new SceneCollection.SceneEntry { sceneDef = roost, weight = 1 } });
            plains.destinationsGroup = roost.destinationsGroup = bazaar.destinationsGroup = stages;
            stageBuilders["golemplains"] = def => BuildStage(def, new Vector3(87.54f, -115f, -213.626f), 20, 8f, true);
            stageBuilders["blackbeach"] = def => BuildStage(def, Vector3.zero, 15, 8f, true);
            stageBuilders["bazaar"] = BuildBazaar;

            var classic = GameObject.CreatePrefab("ClassicRun", typeof(NetworkIdentity), typeof(Run));
            var classicRun = classic.GetComponent<Run>();
            classicRun.nameToken = "GAMEMODE_CLASSIC_RUN_NAME"; classicRun.startingSceneGroup = stages; Text("GAMEMODE_CLASSIC_RUN_NAME", "Classic");
            classicRunPrefab = Register("ClassicRun_prefab", classic);
            infiniteTowerRunPrefab = Register("InfiniteTowerRun_prefab", BuildInfiniteTowerRun(stages));
            GameModeCatalog.AddGameMode(classicRunPrefab, "The standard run.");
            GameModeCatalog.AddGameMode(infiniteTowerRunPrefab, "Survive endless waves around a safe ward.");
        }

        static GameObject Body(string name, string token, string display, float hp, float levelHp, float damage, float speed, float armor, HullClassification hull, bool champion, bool flying, float radius)
        {
            var prefab = GameObject.CreatePrefab(name, typeof(NetworkIdentity), typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent), typeof(ModelLocator), typeof(EntityStateMachine), typeof(CharacterDeathBehavior));
            var body = prefab.GetComponent<CharacterBody>();
            body.baseNameToken = token; body.baseMaxHealth = hp; body.levelMaxHealth = levelHp; body.baseDamage = damage; body.levelDamage = damage * .2f;
            body.baseMoveSpeed = speed; body.baseArmor = armor; body.hullClassification = hull; body.isChampion = champion; body.isFlying = flying; body.radius = radius;
            body.baseRegen = hp / 100f; body.levelRegen = body.baseRegen * .2f;
            prefab.GetComponent<HealthComponent>().health = hp;
            var machine = prefab.GetComponent<EntityStateMachine>();
            machine.customName = "Body"; machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            prefab.GetComponent<CharacterDeathBehavior>().deathStateMachine = machine;
            var model = GameObject.CreatePrefab("mdl" + name.Replace("Body", ""), typeof(HurtBoxGroup));
            model.transform.SetParent(prefab.transform, false);
            var box = GameObject.CreatePrefab("HurtBox", typeof(BoxCollider), typeof(HurtBox));
            box.layer = LayerIndex.entityPrecise.intVal;
            box.transform.SetParent(model.transform, false);
            box.GetComponent<BoxCollider>().size = Vector3.one * radius * 2f;
            var hurt = box.GetComponent<HurtBox>(); var group = model.GetComponent<HurtBoxGroup>();
            hurt.healthComponent = prefab.GetComponent<HealthComponent>(); hurt.hurtBoxGroup = group; hurt.isBullseye = true;
            group.hurtBoxes = new[] { hurt }; group.mainHurtBox = hurt; group.bullseyeCount = 1;
            prefab.GetComponent<ModelLocator>().modelTransform = model.transform;
            Text(token, display);
            BodyCatalog.Register(prefab); bodies.Add(prefab);
            return prefab;
        }
        static GameObject Master(string name, GameObject body, float reach, bool ai)
        {
            var prefab = GameObject.CreatePrefab(name, typeof(NetworkIdentity), typeof(CharacterMaster), typeof(Inventory), typeof(MinionOwnership));
            prefab.GetComponent<CharacterMaster>().bodyPrefab = body;
            if (ai)
            {
                prefab.AddComponent<BaseAI>();
                var driver = prefab.AddComponent<AISkillDriver>();
                driver.customName = "Attack"; driver.skillSlot = SkillSlot.Primary; driver.maxDistance = reach;
            }
            MasterCatalog.Register(prefab);
            return prefab;
        }
        static SceneDef Scene(string name, string token, string title, SceneType type, int order)
        {
            var def = ScriptableObject.CreateInstance<SceneDef>();
            def.name = def.cachedName = name; def.nameToken = token; def.sceneType = type; def.stageOrder = order;
            Text(token, title);
            return SceneCatalog.Register(def);
        }

        // The wave mode: ward card, fog, a wave prefab (director + squad + reward table) and an enemy indicator.
        static GameObject BuildInfiniteTowerRun(SceneCollection stages)
        {
            var prefab = GameObject.CreatePrefab("InfiniteTowerRun", typeof(NetworkIdentity), typeof(InfiniteTowerRun));
            var run = prefab.GetComponent<InfiniteTowerRun>();
            run.nameToken = "GAMEMODE_INFINITE_TOWER_RUN_NAME"; run.startingSceneGroup = stages;
            Text("GAMEMODE_INFINITE_TOWER_RUN_NAME", "Simulacrum");
            var ward = GameObject.CreatePrefab("InfiniteTowerSafeWard", typeof(NetworkIdentity), typeof(EntityStateMachine), typeof(InfiniteTowerSafeWardController), typeof(PurchaseInteraction));
            var machine = ward.GetComponent<EntityStateMachine>();
            machine.customName = "Main"; machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(EntityStates.InfiniteTowerSafeWard.AwaitingActivation));
            ward.GetComponent<InfiniteTowerSafeWardController>().wardStateMachine = machine;
            var purchase = ward.GetComponent<PurchaseInteraction>();
            purchase.displayNameToken = "INFINITETOWER_SAFEWARD_NAME"; purchase.contextToken = "INFINITETOWER_SAFEWARD_CONTEXT"; purchase.costType = CostTypeIndex.None;
            Text("INFINITETOWER_SAFEWARD_NAME", "Assessment Focus"); Text("INFINITETOWER_SAFEWARD_CONTEXT", "Begin the next wave");
            var card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
            card.name = "iscInfiniteTowerSafeWard"; card.prefab = ward; card.hullSize = HullClassification.Golem; card.forbiddenFlags = NodeFlags.NoCharacterSpawn;
            run.initialSafeWardCard = run.safeWardCard = card;
            run.fogDamagePrefab = GameObject.CreatePrefab("InfiniteTowerFogDamager", typeof(NetworkIdentity), typeof(FogDamageController));
            var wave = GameObject.CreatePrefab("InfiniteTowerWaveDefault", typeof(NetworkIdentity), typeof(CombatSquad), typeof(CombatDirector), typeof(InfiniteTowerWaveController));
            var controller = wave.GetComponent<InfiniteTowerWaveController>();
            controller.combatSquad = wave.GetComponent<CombatSquad>(); controller.combatDirector = wave.GetComponent<CombatDirector>();
            var director = controller.combatDirector;
            director.enabled = false; director.fallBackToStageMonsterCards = true; director.teamIndex = TeamIndex.Monster;
            var rewards = ScriptableObject.CreateInstance<BasicPickupDropTable>();
            rewards.name = "dtInfiniteTowerWaveReward"; controller.rewardDropTable = rewards;
            run.defaultWavePrefab = wave;
            run.defaultWaveEnemyIndicatorPrefab = controller.defaultEnemyIndicatorPrefab = GameObject.CreatePrefab("InfiniteTowerEnemyIndicator");
            return prefab;
        }

        // A stage: its info and node graphs (a flat grid around the centre, the air graph above it), director,
        // the stage's native monsters and chests, spawn points, an out-of-bounds zone and some native scenery.
        static void BuildStage(SceneDef def, Vector3 center, int half, float spacing, bool natives)
        {
            var info = Inactive("SceneInfo", typeof(SceneInfo), typeof(ClassicStageInfo));
            var scene = info.GetComponent<SceneInfo>();
            scene.sceneDef = def; scene.groundNodes = NodeGraph.Grid(def.cachedName + "GroundNodeGraph", center, half, spacing);
            scene.airNodes = NodeGraph.Grid(def.cachedName + "AirNodeGraph", center + Vector3.up * 15f, half / 2, spacing * 2f);
            var stage = info.GetComponent<ClassicStageInfo>();
            stage.monsterCategories = Deck("dccs" + def.cachedName + "Monsters", "Basic Monsters", "cscBeetle_asset", "cscLemurian_asset", "cscLesserWisp_asset", "cscGolem_asset");
            stage.interactableCategories = Deck("dccs" + def.cachedName + "Interactables", "Chests", "iscChest1_asset");
            info.SetActive(true);
            var director = new GameObject("Director", typeof(DirectorCore), typeof(SceneDirector), typeof(CombatDirector), typeof(CombatDirector));
            foreach (var combat in director.GetComponents<CombatDirector>()) combat.enabled = false;
            for (int i = 0; i < 4; i++) SpawnPoint.AddSpawnPoint(center + new Vector3(-6f + i * 4f, 0f, -40f), Quaternion.identity);
            var zone = new GameObject("OutOfBoundsZone", typeof(MapZone)); zone.layer = LayerIndex.triggerZone.intVal;
            var rocks = new GameObject("HOLDER: Rocks"); var rock = new GameObject("Rock", typeof(MeshRenderer)); rock.layer = LayerIndex.world.intVal;
            rock.transform.SetParent(rocks.transform, false); rock.transform.position = center + new Vector3(20f, 0f, 20f);
        }
        static void BuildBazaar(SceneDef def)
        {
            var info = Inactive("SceneInfo", typeof(SceneInfo));
            var scene = info.GetComponent<SceneInfo>();
            scene.sceneDef = def; scene.groundNodes = NodeGraph.Grid("bazaarGroundNodeGraph", Vector3.zero, 6, 5f); scene.airNodes = NodeGraph.Grid("bazaarAirNodeGraph", Vector3.up * 10f, 3, 10f);
            info.SetActive(true);
            new GameObject("Director", typeof(DirectorCore), typeof(SceneDirector));
            new GameObject("BazaarController", typeof(BazaarController));
            for (int i = 0; i < 2; i++)
            {
                var seer = new GameObject("SeerStation", typeof(NetworkIdentity), typeof(PurchaseInteraction), typeof(SeerStationController));
                seer.transform.position = new Vector3(-4f + 8f * i, 0f, 10f);
                var purchase = seer.GetComponent<PurchaseInteraction>(); purchase.costType = CostTypeIndex.LunarCoin; purchase.cost = 3; purchase.displayNameToken = "BAZAAR_SEER_NAME";
            }
            Text("BAZAAR_SEER_NAME", "Lunar Seer");
            var exit = new GameObject("PortalArena", typeof(NetworkIdentity), typeof(SceneExitController));
            exit.transform.position = new Vector3(0f, 0f, 20f);
            exit.GetComponent<SceneExitController>().useRunNextStageScene = true;
            for (int i = 0; i < 4; i++) SpawnPoint.AddSpawnPoint(new Vector3(-6f + i * 4f, 0f, -10f), Quaternion.identity);
        }
        static GameObject Inactive(string name, params Type[] components)
        {
            var go = new GameObject(name); go.SetActive(false);
            foreach (var c in components) go.AddComponent(c);
            return go;
        }
        static DirectorCardCategorySelection Deck(string name, string category, params string[] cards)
        {
            var deck = ScriptableObject.CreateInstance<DirectorCardCategorySelection>(); deck.name = name;
            var found = cards.Select(c => Addressables.LoadAssetAsync<SpawnCard>(Key(c)).WaitForCompletion()).Where(c => c).Select(c => new DirectorCard { spawnCard = c, selectionWeight = 1 }).ToArray();
            deck.categories = new[] { new DirectorCardCategorySelection.Category { name = category, cards = found, selectionWeight = 1 } };
            return deck;
        }

        // Stage loading: the active scene is replaced by the named one and its objects are built, then the scene
        // director populates it on the server (the run then respawns the players, see Run.AdvanceStage).
        internal static void LoadStage(Run run, SceneDef scene)
        {
            SceneManager.LoadScene(scene.cachedName);
            if (stageBuilders.TryGetValue(scene.cachedName, out var build)) build(scene);
            else BuildStage(scene, Vector3.zero, 10, 8f, false);
            var stage = new GameObject("Stage", typeof(NetworkIdentity), typeof(Stage));
            stage.GetComponent<Stage>().sceneDef = scene;
            NetworkServer.Spawn(stage);
            run.OnServerSceneChanged(scene.cachedName);
            foreach (var director in UnityEngine.Object.FindObjectsOfType<SceneDirector>()) director.PopulateSceneServer();
        }

        internal static GameObject PlayerMasterPrefab(NetworkUser user)
        {
            var survivor = user && survivorChoices.TryGetValue(user, out var s) && s ? s : defaultSurvivor;
            if (!playerMasterPrefab) return null;
            playerMasterPrefab.GetComponent<CharacterMaster>().bodyPrefab = survivor ? survivor.bodyPrefab : playerMasterPrefab.GetComponent<CharacterMaster>().bodyPrefab;
            return playerMasterPrefab;
        }
        internal static void LinkPlayer(NetworkUser user, PlayerCharacterMasterController player, CharacterMaster master) => player.networkUser = user;

        // The host's start of a run: the server (with its local client) if not yet up, one network user per player,
        // the run from the mode prefab; its Start (on the first engine step, run here with a zero step) makes the
        // players' masters and loads the first stage. Returns the live run.
        public static Run StartRun(GameObject modePrefab, int players)
        {
            Boot();
            if (!modePrefab || !modePrefab.GetComponent<Run>()) throw new ArgumentException("Not a game-mode prefab.", nameof(modePrefab));
            if (!NetworkServer.active) NetworkManagerSystem.StartHost();
            for (int i = NetworkUser.readOnlyInstancesList.Count(u => u && u.isParticipating); i < players; i++)
            {
                var local = i < LocalUserManager.readOnlyLocalUsersList.Count ? LocalUserManager.readOnlyLocalUsersList[i] : null;
                NetworkUser.Create(local?.userProfile?.name ?? "Player " + (i + 1), local is { currentNetworkUser: null } ? local : null);
            }
            var run = UnityEngine.Object.Instantiate(modePrefab).GetComponent<Run>();
            EngineLoop.Step(0f);
            return run;
        }
    }
}

namespace RoR2.AddressableAssets
{
    // The game's typed asset reference (a key into the Addressables registry).
    public partial class AssetReferenceT<TObject> : UnityEngine.AddressableAssets.AssetReferenceT<TObject> where TObject : UnityEngine.Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}
