/*
 * Loads a packed castle mesh into memory, decides for each part whether it should show, and builds
 * three invisible, immobile structure bodies from a native turret. Read parses and range-checks
 * the whole stream up front and throws on the first bad value, so the part arrays it returns can
 * be indexed without further checks. Visible and AppearanceKey both read a FortressState. A part
 * shows only for a built module whose ruin state and upgrade ranks match, and the key changes
 * whenever those inputs or the position and yaw change. FortressAssets.Register must run before
 * ForModule returns anything but null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using EntityStates;
using RoR2BepInExPack.GameAssetPathsBetter;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;

namespace BazaarGauntlet
{
    /// <summary>
    /// Holds the materials and mesh parts read from one castle file; parts refer to Surfaces by
    /// index, which Read keeps in range.
    /// </summary>
    internal sealed class FortressArchitectureData
    {
        internal Surface[] Surfaces;
        internal Part[] Parts;

        /// <summary>
        /// Folds every input that Visible depends on, plus position and yaw, into one 64-bit
        /// FNV-style hash. The values are mixed in a fixed order, so the same inputs in a different
        /// order give a different key.
        /// </summary>
        internal static ulong AppearanceKey(FortressState state)
        {
            ulong hash = 14695981039346656037UL;

            foreach (var rank in state.Ranks)
            {
                hash = Mix(hash, rank);
            }

            // Each module adds three values in a fixed order, so swapping built or destroyed flags
            // between two modules still changes the key.
            for (var m = 0; m < state.Modules.Length; m++)
            {
                hash = Mix(hash, state.Built(m) ? 1 : 0);
                hash = Mix(hash, state.Modules[m].Destroyed ? 1 : 0);
                hash = Mix(hash, state.Modules[m].GroundOffset.GetHashCode());
            }

            hash = Mix(hash, state.X.GetHashCode());
            hash = Mix(hash, state.Y.GetHashCode());
            hash = Mix(hash, state.Z.GetHashCode());
            return Mix(hash, state.Yaw.GetHashCode());
        }

        private static ulong Mix(ulong hash, int value)
        {
            // Mixes the whole 32-bit value at once rather than byte by byte. A negative value is
            // reinterpreted as unsigned, so -1 xors 0xFFFFFFFF into the low half before the
            // multiply by the FNV prime, which wraps modulo 2^64.
            return (hash ^ (uint)value) * 1099511628211UL;
        }

        /// <summary>
        /// Parses the data in order: tag, surface table, then parts, each with its conditions,
        /// vertices and indices. Every count is bounded before any array is allocated, so a corrupt
        /// count fails fast instead of allocating a huge array.
        /// </summary>
        internal static FortressArchitectureData Read(Stream stream)
        {
            // leaveOpen true keeps the caller's stream open after the reader is disposed; the
            // caller still owns it.
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            // With UTF-8 this reads five characters, not necessarily five bytes. A stream shorter
            // than the tag yields fewer characters and fails the comparison.
            if (new string(reader.ReadChars(5)) != "CAST1")
            {
                throw new InvalidDataException("Castle mesh format.");
            }

            var surfaceCount = reader.ReadInt32();
            if (surfaceCount < 1 || surfaceCount > 24)
            {
                throw new InvalidDataException("Castle material count.");
            }

            var data = new FortressArchitectureData { Surfaces = new Surface[surfaceCount] };
            for (var s = 0; s < surfaceCount; s++)
            {
                // Names use BinaryReader's length-prefixed strings. The five floats must follow in
                // exactly this order, and unlike the geometry floats they are not range-checked.
                data.Surfaces[s] = new Surface
                {
                    Name = reader.ReadString(),
                    R = reader.ReadSingle(),
                    G = reader.ReadSingle(),
                    B = reader.ReadSingle(),
                    Smoothness = reader.ReadSingle(),
                    Emission = reader.ReadSingle()
                };
            }

            var partCount = reader.ReadInt32();
            if (partCount < 1 || partCount > 2048)
            {
                throw new InvalidDataException("Castle part count.");
            }

            data.Parts = new Part[partCount];
            for (var i = 0; i < partCount; i++)
            {
                var part = new Part
                {
                    Name = reader.ReadString(),
                    Module = reader.ReadInt32(),
                    Attachment = reader.ReadInt32(),
                    Surface = reader.ReadInt32(),
                    Ruin = reader.ReadBoolean()
                };
                // Module must be below 16, Attachment must be 0, 1 or 2, and Surface must index a
                // surface already read.
                if (part.Module < 0 ||
                    part.Module >= FortressTree.ModuleCount ||
                    part.Attachment < 0 ||
                    part.Attachment > 2 ||
                    part.Surface < 0 ||
                    part.Surface >= surfaceCount)
                {
                    throw new InvalidDataException("Castle part assignment.");
                }

                // Zero conditions is allowed; such a part then depends only on its module's built
                // and ruin state.
                var conditionCount = reader.ReadInt32();
                if (conditionCount < 0 || conditionCount > 8)
                {
                    throw new InvalidDataException("Castle part conditions.");
                }

                part.Conditions = new Condition[conditionCount];
                for (var c = 0; c < conditionCount; c++)
                {
                    var condition = new Condition
                    {
                        Upgrade = reader.ReadInt32(),
                        Minimum = reader.ReadInt32(),
                        Maximum = reader.ReadInt32()
                    };
                    // Maximum has no upper cap. A Minimum equal to Maximum pins the part to one
                    // exact rank: 2..2 shows only at rank 2.
                    if (condition.Upgrade < 0 ||
                        condition.Upgrade >= (int)FortressUpgrade.Count ||
                        condition.Minimum < 0 ||
                        condition.Maximum < condition.Minimum)
                    {
                        throw new InvalidDataException("Castle rank condition.");
                    }
                    part.Conditions[c] = condition;
                }

                var vertexCount = reader.ReadInt32();
                var indexCount = reader.ReadInt32();
                // Indices form triangles, so their count must be a multiple of three; 3 vertices
                // with 3 indices is the smallest part accepted.
                if (vertexCount < 3 ||
                    vertexCount > 250000 ||
                    indexCount < 3 ||
                    indexCount > 1500000 ||
                    indexCount % 3 != 0)
                {
                    throw new InvalidDataException("Castle geometry limits.");
                }

                // Each vertex takes eight floats, so 3 vertices read 24 values; a NaN or infinity
                // anywhere rejects the file.
                part.Vertices = new float[vertexCount * 8];
                part.Indices = new int[indexCount];
                for (var v = 0; v < part.Vertices.Length; v++)
                {
                    var value = reader.ReadSingle();
                    if (float.IsNaN(value) || float.IsInfinity(value))
                    {
                        throw new InvalidDataException("Non-finite castle geometry.");
                    }
                    part.Vertices[v] = value;
                }

                for (var index = 0; index < indexCount; index++)
                {
                    var value = reader.ReadInt32();
                    // Indices are checked against the vertex count, not the float count: with 3
                    // vertices only 0, 1 and 2 pass.
                    if (value < 0 || value >= vertexCount)
                    {
                        throw new InvalidDataException("Castle mesh index.");
                    }
                    part.Indices[index] = value;
                }

                data.Parts[i] = part;
            }

            // Rejects a file with bytes after the last part. Position and Length need a seekable
            // stream; on any other stream, that stream's own exception surfaces.
            if (stream.Position != stream.Length)
            {
                throw new InvalidDataException("Trailing castle mesh data.");
            }
            return data;
        }

        internal sealed class Surface
        {
            internal string Name;
            internal float R;
            internal float G;
            internal float B;
            internal float Smoothness;
            internal float Emission;
        }

        internal sealed class Condition
        {
            internal int Upgrade;
            internal int Minimum;
            internal int Maximum;
        }

        internal sealed class Part
        {
            internal string Name;
            internal int Module;
            internal int Attachment;
            internal int Surface;
            internal bool Ruin;
            internal Condition[] Conditions;
            internal float[] Vertices;
            internal int[] Indices;

            /// <summary>
            /// A ruin part shows only while its module is destroyed, and an intact part only while
            /// the module stands; both also need the module built. Every condition must then hold,
            /// so a 1..3 condition hides the part at rank 0 or rank 4.
            /// </summary>
            internal bool Visible(FortressState state)
            {
                if (!state.Built(Module) || state.Modules[Module].Destroyed != Ruin)
                {
                    return false;
                }

                foreach (var condition in Conditions)
                {
                    var rank = state.Rank((FortressUpgrade)condition.Upgrade);
                    if (rank < condition.Minimum || rank > condition.Maximum)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }

    internal static class FortressAssets
    {
        /// <summary>
        /// Maps asset-path field names to addressable keys; Load fills it by reflection on its
        /// first call.
        /// </summary>
        private static readonly Dictionary<string, string> keys =
            new Dictionary<string, string>();
        /// <summary>
        /// Holds only assets that loaded successfully, so a failed lookup is tried again on the
        /// next call.
        /// </summary>
        private static readonly Dictionary<string, UnityEngine.Object> loaded =
            new Dictionary<string, UnityEngine.Object>();
        /// <summary>
        /// One master per structure kind, filled by Register; each entry stays null until then.
        /// </summary>
        private static readonly GameObject[] masters = new GameObject[3];

        internal static GameObject ForModule(int index)
        {
            // Module 0 uses kind 0, modules 1 to 4 use kind 1, and any index above 4 uses kind 2.
            // A negative index gets kind 1 because it passes the <= 4 test.
            return masters[index == 0 ? 0 : index <= 4 ? 1 : 2];
        }

        internal static T Load<T>(string field) where T : UnityEngine.Object
        {
            if (loaded.TryGetValue(field, out var cached))
            {
                // The cache is keyed by field name only, so an asset cached as another type yields
                // null here.
                return cached as T;
            }
            // Scans every public static string field of the asset-path types, skipping types whose
            // name contains _Junk_. If the scan finds nothing, it runs again on every call.
            if (keys.Count == 0)
            {
                var baseTypes = typeof(RoR2_Base_Engi).Assembly.GetTypes()
                    .Where(type => type.Namespace == "RoR2BepInExPack.GameAssetPathsBetter" &&
                                   !type.Name.Contains("_Junk_"));
                foreach (var type in baseTypes)
                {
                    foreach (var item in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        // When two types share a field name, the first one seen wins.
                        if (item.FieldType == typeof(string) && !keys.ContainsKey(item.Name))
                        {
                            keys[item.Name] = item.GetValue(null) as string;
                        }
                    }
                }
            }

            if (!keys.TryGetValue(field, out var key) || string.IsNullOrEmpty(key))
            {
                return null;
            }

            // Uses the first locator that finds the key for type T and loads its first location
            // synchronously; the call blocks until WaitForCompletion returns.
            foreach (var locator in Addressables.ResourceLocators)
            {
                if (locator.Locate(key, typeof(T), out var locations) && locations.Count > 0)
                {
                    var asset = Addressables.LoadAssetAsync<T>(locations[0]).WaitForCompletion();
                    if (asset)
                    {
                        loaded[field] = asset;
                    }
                    return asset;
                }
            }
            return null;
        }

        /// <summary>
        /// Needs both turret prefabs; without them it throws before any kind is registered, so
        /// masters stays empty.
        /// </summary>
        internal static void Register()
        {
            var body = Load<GameObject>(nameof(RoR2_Base_Engi.EngiTurretBody_prefab));
            var master = Load<GameObject>(nameof(RoR2_Base_Engi.EngiTurretMaster_prefab));
            if (!body || !master)
            {
                throw new InvalidOperationException("Native fortress body templates are unavailable.");
            }

            for (var kind = 0; kind < masters.Length; kind++)
            {
                RegisterKind(body, master, kind);
            }
        }

        /// <summary>
        /// Clones the turret body and master under names specific to the kind. It then turns the
        /// body into a stationary, invisible target with a single box hurtbox and registers both
        /// clones with the content system.
        /// </summary>
        private static void RegisterKind(GameObject bodySource, GameObject masterSource, int kind)
        {
            var prefab = PrefabAPI.InstantiateClone(bodySource, "BazaarGauntletFortressBody" + kind);
            var character = prefab.GetComponent<CharacterBody>();
            character.baseNameToken = "GAUNTLET_FORTRESS_STRUCTURE";
            LanguageAPI.Add(character.baseNameToken, "Fortress structure");
            // With levelMaxHealth and levelRegen at zero, health stays at 4000 and regen at zero
            // at every level.
            character.baseMaxHealth = 4000f;
            character.levelMaxHealth = 0f;
            character.baseRegen = 0f;
            character.levelRegen = 0f;
            character.baseArmor = 10f;
            character.baseMoveSpeed = 0f;
            character.isNotFlying = true;
            character.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            character.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage |
                                   CharacterBody.BodyFlags.ImmuneToExecutes |
                                   CharacterBody.BodyFlags.ImmuneToVoidDeath |
                                   CharacterBody.BodyFlags.IgnoreTimedBuffLoss |
                                   CharacterBody.BodyFlags.IgnoreFear |
                                   CharacterBody.BodyFlags.IgnoreKnockback;

            var team = prefab.GetComponent<TeamComponent>();
            if (team)
            {
                team.hideAllyCardDisplay = true;
                team.hideIndicator = true;
            }

            // Hides the template model on the prefab; FortressBodyMarker repeats this on spawned
            // instances.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                renderer.forceRenderingOff = true;
            }

            var nativeHurtBoxes = prefab.GetComponent<ModelLocator>().modelTransform
                .GetComponent<HurtBoxGroup>();
            // Disables every native hurtbox and its collider so that only the box added below can
            // be hit.
            foreach (var nativeHurtBox in prefab.GetComponentsInChildren<HurtBox>(true))
            {
                nativeHurtBox.enabled = false;
                var nativeCollider = nativeHurtBox.GetComponent<Collider>();
                if (nativeCollider)
                {
                    nativeCollider.enabled = false;
                }
            }
            // Kind 1 is a long, thin box of 15 by 3.4 by 1.8; kind 0 is 5.6 by 6 by 5.6; kind 2 is
            // 4.5 by 4 by 4.5.
            var bounds = kind == 1
                ? new Vector3(15f, 3.4f, 1.8f)
                : kind == 0 ? new Vector3(5.6f, 6f, 5.6f) : new Vector3(4.5f, 4f, 4.5f);
            var target = new GameObject("Fortress target", typeof(BoxCollider))
            {
                layer = LayerIndex.entityPrecise.intVal
            };
            target.transform.SetParent(prefab.transform, false);
            // Raising the box by half its height puts its base at the body origin: kind 0 centres
            // at y 3 and spans 0 to 6.
            target.transform.localPosition = Vector3.up * bounds.y * 0.5f;
            target.GetComponent<BoxCollider>().size = bounds;
            var targetBox = target.AddComponent<HurtBox>();
            targetBox.healthComponent = prefab.GetComponent<HealthComponent>();
            targetBox.isBullseye = true;
            targetBox.hurtBoxGroup = nativeHurtBoxes;
            targetBox.indexInGroup = 0;
            // Replaces the group's list, so indexInGroup 0 matches the new box's position and the
            // box is both the main hurtbox and the only bullseye.
            nativeHurtBoxes.hurtBoxes = new[] { targetBox };
            nativeHurtBoxes.mainHurtBox = targetBox;
            nativeHurtBoxes.bullseyeCount = 1;

            var body = prefab.GetComponent<Rigidbody>();
            if (body)
            {
                // Kinematic and without gravity, the rigidbody is never moved by physics.
                body.isKinematic = true;
                body.useGravity = false;
            }
            foreach (var machine in prefab.GetComponents<EntityStateMachine>())
            {
                // Only the Body machine is reset, to Idle for both its initial and main state;
                // other machines keep the turret's states.
                if (machine.customName == "Body")
                {
                    machine.initialStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
                    machine.mainStateType = machine.initialStateType;
                }
            }
            prefab.AddComponent<FortressBodyMarker>();

            var master = PrefabAPI.InstantiateClone(masterSource, "BazaarGauntletFortressMaster" + kind);
            master.GetComponent<CharacterMaster>().bodyPrefab = prefab;
            // With every AI component disabled, the master spawns a body that never acts on its
            // own.
            foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>())
            {
                ai.enabled = false;
            }
            // Stored before the content calls, so ForModule can hand out this master by kind.
            masters[kind] = master;
            ContentAddition.AddBody(prefab);
            ContentAddition.AddMaster(master);
        }
    }

    /// <summary>
    /// Attached to each structure body. It hides every child renderer at Awake and again at Start,
    /// so renderers present at either point stay off on the spawned instance.
    /// </summary>
    internal sealed class FortressBodyMarker : MonoBehaviour
    {
        private void Awake()
        {
            HideNativeModel();
        }

        private void Start()
        {
            HideNativeModel();
        }

        private void HideNativeModel()
        {
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                renderer.forceRenderingOff = true;
            }
        }
    }
}
