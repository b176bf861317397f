/*
 * Reads and checks a binary castle mesh file, decides which of its parts show for a given fortress
 * state, and builds the three body and master prefabs that fortress structures use. Read builds
 * the data, Part.Visible filters parts against a FortressState's module flags and upgrade ranks,
 * and AppearanceKey folds those same inputs plus position and yaw into one number, so equal states
 * give equal keys. ForModule returns null for every index until Register has filled the masters
 * array. FortressBodyMarker is added to each body clone and hides the template's own renderers
 * again on the instance.
 */
using RoR2;
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace BazaarGauntlet {
    internal sealed class FortressArchitectureData {
        internal Surface[] Surfaces;
        internal Part[] Parts;
        /// <summary>
        /// One hashing step: xor the value into the hash, then multiply by a fixed prime with
        /// wraparound. The int is cast to uint first, so a negative value changes only the low 32
        /// bits.
        /// </summary>
        static ulong Mix(ulong hash, int value) { unchecked { return (hash ^ (uint)value) * 1099511628211UL; } }
        /// <summary>
        /// Order matters: ranks, then each module's built flag, destroyed flag and ground offset,
        /// then X, Y, Z and yaw. Swapping two inputs gives a different key, and float fields enter
        /// through their GetHashCode.
        /// </summary>
        internal static ulong AppearanceKey(FortressState state) {
            unchecked {
                ulong value = 14695981039346656037UL;
                foreach (int rank in state.Ranks) value = Mix(value, rank);
                for (int i = 0; i < state.Modules.Length; i++) {
                    value = Mix(value, state.Built(i) ? 1 : 0);
                    value = Mix(value, state.Modules[i].Destroyed ? 1 : 0);
                    value = Mix(value, state.Modules[i].GroundOffset.GetHashCode());
                }
                value = Mix(value, state.X.GetHashCode());
                value = Mix(value, state.Y.GetHashCode());
                value = Mix(value, state.Z.GetHashCode());
                return Mix(value, state.Yaw.GetHashCode());
            }
        }
        /// <summary>
        /// Colour channels, smoothness and emission are stored exactly as read from the file, with
        /// no range check.
        /// </summary>
        internal sealed class Surface { internal string Name; internal float R, G, B, Smoothness, Emission; }
        /// <summary>
        /// Rank bounds are inclusive, so Minimum 2 and Maximum 2 matches only rank 2.
        /// </summary>
        internal sealed class Condition { internal int Upgrade, Minimum, Maximum; }
        internal sealed class Part {
            internal string Name;
            internal int Module, Attachment, Surface;
            internal bool Ruin;
            internal Condition[] Conditions;
            internal float[] Vertices;
            internal int[] Indices;
            /// <summary>
            /// A part shows only if its module is built and the module's destroyed flag equals
            /// Ruin, so ruin geometry appears only after destruction and intact geometry only
            /// before it. Then every condition must hold; with no conditions, the module test alone
            /// decides.
            /// </summary>
            internal bool Visible(FortressState state) {
                if (!state.Built(Module) || state.Modules[Module].Destroyed != Ruin) return false;
                foreach (var c in Conditions) { int r = state.Rank((FortressUpgrade)c.Upgrade); if (r < c.Minimum || r > c.Maximum) return false; }
                return true;
            }
        }
        internal static FortressArchitectureData Read(Stream stream) {
            // The reader leaves the stream open when it is disposed, so the caller still owns the
            // stream.
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true)) {
                // Five chars are read as UTF-8 and compared with the signature before any count is
                // trusted.
                if (new string(reader.ReadChars(5)) != "CAST1") throw new InvalidDataException("Castle mesh format.");
                int surfaceCount = reader.ReadInt32();
                if (surfaceCount < 1 || surfaceCount > 24) throw new InvalidDataException("Castle material count.");
                FortressArchitectureData data = new FortressArchitectureData(); data.Surfaces = new Surface[surfaceCount];
                for (int i = 0; i < surfaceCount; i++) data.Surfaces[i] = new Surface { Name = reader.ReadString(), R = reader.ReadSingle(), G = reader.ReadSingle(), B = reader.ReadSingle(), Smoothness = reader.ReadSingle(), Emission = reader.ReadSingle() };
                int partCount = reader.ReadInt32();
                if (partCount < 1 || partCount > 2048) throw new InvalidDataException("Castle part count.");
                data.Parts = new Part[partCount];
                for (int p = 0; p < partCount; p++) {
                    Part part = new Part { Name = reader.ReadString(), Module = reader.ReadInt32(), Attachment = reader.ReadInt32(), Surface = reader.ReadInt32(), Ruin = reader.ReadBoolean() };
                    // Module must be 0 to 15, Attachment 0 to 2, and Surface an index into the
                    // surfaces already read, so later lookups by these fields stay in range.
                    if (part.Module < 0 || part.Module >= 16 || part.Attachment < 0 || part.Attachment > 2 || part.Surface < 0 || part.Surface >= surfaceCount) throw new InvalidDataException("Castle part assignment.");
                    int conditions = reader.ReadInt32(); if (conditions < 0 || conditions > 8) throw new InvalidDataException("Castle part conditions."); part.Conditions = new Condition[conditions];
                    // Upgrade is limited to 0 to 25 before Visible casts it to FortressUpgrade.
                    // Minimum cannot be negative and Maximum cannot be below it.
                    for (int c = 0; c < conditions; c++) { var condition = new Condition { Upgrade = reader.ReadInt32(), Minimum = reader.ReadInt32(), Maximum = reader.ReadInt32() }; if (condition.Upgrade < 0 || condition.Upgrade >= 26 || condition.Minimum < 0 || condition.Maximum < condition.Minimum) throw new InvalidDataException("Castle rank condition."); part.Conditions[c] = condition; }
                    int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32();
                    // Index counts must be whole triangles: 6 passes, 7 fails.
                    if (vertexCount < 3 || vertexCount > 250000 || indexCount < 3 || indexCount > 1500000 || indexCount % 3 != 0) throw new InvalidDataException("Castle geometry limits.");
                    // Each vertex is eight floats, so a vertexCount of 4 reads 32 floats.
                    part.Vertices = new float[vertexCount * 8]; part.Indices = new int[indexCount];
                    for (int v = 0; v < part.Vertices.Length; v++) { float value = reader.ReadSingle(); if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Non-finite castle geometry."); part.Vertices[v] = value; }
                    // Indices refer to vertices, not floats, so with vertexCount 4 only indices 0
                    // to 3 are accepted.
                    for (int i = 0; i < indexCount; i++) { int index = reader.ReadInt32(); if (index < 0 || index >= vertexCount) throw new InvalidDataException("Castle mesh index."); part.Indices[i] = index; }
                    data.Parts[p] = part;
                }
                // Bytes left after the last part reject the whole file.
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing castle mesh data.");
                return data;
            }
        }
    }

    internal static partial class FortressAssets {
        static readonly System.Collections.Generic.Dictionary<string, string> keys = new System.Collections.Generic.Dictionary<string, string>();
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Object> loaded = new System.Collections.Generic.Dictionary<string, UnityEngine.Object>();
        static readonly GameObject[] masters = new GameObject[3];

        /// <summary>
        /// Module 0 uses master 0, modules 1 to 4 use master 1, and all others use master 2. For
        /// example, 3 maps to 1 and 7 maps to 2. A negative index also maps to 1.
        /// </summary>
        internal static GameObject ForModule(int index) { return masters[index == 0 ? 0 : index <= 4 ? 1 : 2]; }
        internal static void Register() {
            GameObject bodySource = Load<GameObject>("EngiTurretBody_prefab");
            GameObject masterSource = Load<GameObject>("EngiTurretMaster_prefab");
            // If either template is missing, registration stops before any kind is cloned.
            if (!bodySource || !masterSource) throw new InvalidOperationException("Native fortress body templates are unavailable.");
            for (int kind = 0; kind < masters.Length; kind++) RegisterKind(bodySource, masterSource, kind);
        }
        static void RegisterKind(GameObject bodySource, GameObject masterSource, int kind) {
            GameObject body = R2API.PrefabAPI.InstantiateClone(bodySource, "BazaarGauntletFortressBody" + kind);
            CharacterBody character = body.GetComponent<CharacterBody>();
            character.baseNameToken = "GAUNTLET_FORTRESS_STRUCTURE";
            R2API.LanguageAPI.Add(character.baseNameToken, "Fortress structure");
            // Health and regen do not scale with level, and move speed is zero, so every structure
            // has a fixed 4000 health and stays put.
            character.baseMaxHealth = 4000f; character.levelMaxHealth = 0f; character.baseRegen = 0f; character.levelRegen = 0f;
            character.baseArmor = 10f; character.baseMoveSpeed = 0f; character.isNotFlying = true;
            // One flag bit is cleared before a fixed set of bits is ORed in, so the result does
            // not depend on which of those bits the template already had.
            character.bodyFlags = character.bodyFlags & ~(CharacterBody.BodyFlags)0x20000000;
            character.bodyFlags |= (CharacterBody.BodyFlags)0x94811;
            TeamComponent team = body.GetComponent<TeamComponent>(); if (team) { team.hideAllyCardDisplay = true; team.hideIndicator = true; }
            Renderer[] nativeRenderers = body.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < nativeRenderers.Length; i++) nativeRenderers[i].forceRenderingOff = true;
            HurtBoxGroup group = body.GetComponent<ModelLocator>().modelTransform.GetComponent<HurtBoxGroup>();
            HurtBox[] originalBoxes = body.GetComponentsInChildren<HurtBox>(true);
            // Every inherited hurtbox and its collider is turned off, so only the box target added
            // below can be hit.
            for (int i = 0; i < originalBoxes.Length; i++) { originalBoxes[i].enabled = false; Collider collider = originalBoxes[i].GetComponent<Collider>(); if (collider) collider.enabled = false; }
            // Kind 1 is a wide, thin box. Kind 0 is the tallest box and kind 2 the smallest; these
            // match ForModule's grouping.
            Vector3 size = kind == 1 ? new Vector3(15f, 3.4f, 1.8f) : kind == 0 ? new Vector3(5.6f, 6f, 5.6f) : new Vector3(4.5f, 4f, 4.5f);
            GameObject target = new GameObject("Fortress target", typeof(BoxCollider)) { layer = LayerIndex.entityPrecise.intVal };
            // Raising the box by half its height puts its base at the body origin. For kind 0,
            // with height 6, the centre is 3 units up.
            target.transform.SetParent(body.transform, false); target.transform.localPosition = Vector3.up * size.y * 0.5f;
            target.GetComponent<BoxCollider>().size = size;
            HurtBox hurtbox = target.AddComponent<HurtBox>(); hurtbox.healthComponent = body.GetComponent<HealthComponent>(); hurtbox.isBullseye = true; hurtbox.hurtBoxGroup = group; hurtbox.indexInGroup = 0;
            // The group is replaced with this one hurtbox as main and only bullseye, with index 0
            // matching its slot.
            group.hurtBoxes = new[] { hurtbox }; group.mainHurtBox = hurtbox; group.bullseyeCount = 1;
            Rigidbody rigidbody = body.GetComponent<Rigidbody>();
            if (rigidbody) { rigidbody.isKinematic = true; rigidbody.useGravity = false; }
            EntityStateMachine[] stateMachines = body.GetComponents<EntityStateMachine>();
            // The Body state machine both starts in and returns to Idle.
            for (int i = 0; i < stateMachines.Length; i++) if (stateMachines[i].customName == "Body") { stateMachines[i].initialStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle)); stateMachines[i].mainStateType = stateMachines[i].initialStateType; }
            body.AddComponent<FortressBodyMarker>();
            GameObject master = R2API.PrefabAPI.InstantiateClone(masterSource, "BazaarGauntletFortressMaster" + kind);
            master.GetComponent<CharacterMaster>().bodyPrefab = body;
            var ais = master.GetComponents<RoR2.CharacterAI.BaseAI>();
            // Every AI component on the master clone is disabled.
            for (int i = 0; i < ais.Length; i++) ais[i].enabled = false;
            masters[kind] = master;
            // The master is stored for ForModule before both prefabs are added as content.
            R2API.ContentAddition.AddBody(body); R2API.ContentAddition.AddMaster(master);
        }
    }
    /// <summary>
    /// Runs on both Awake and Start, so renderers present on the instance at either point get
    /// forceRenderingOff, as RegisterKind already did on the prefab.
    /// </summary>
    internal sealed class FortressBodyMarker : UnityEngine.MonoBehaviour { void Awake() { HideNativeModel(); } void Start() { HideNativeModel(); } void HideNativeModel() { Renderer[] renderers = GetComponentsInChildren<Renderer>(true); for (int i = 0; i < renderers.Length; i++) renderers[i].forceRenderingOff = true; } }
}
