/*
 * Reaches the native run, wave, director and UI members that the game keeps non-public. Lookups
 * walk the base types and are cached per type and name, since some run every fixed step. A
 * missing member throws an error that names it.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using RoR2;

namespace BazaarGauntlet
{
    internal static class NativeAccess
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly ConcurrentDictionary<(Type, string), MemberInfo> members = new();

        static MemberInfo Member(Type type, string name, bool method)
        {
            return members.GetOrAdd((type, (method ? "()" : "") + name), _ =>
            {
                for (var t = type; t != null; t = t.BaseType)
                {
                    MemberInfo found = method ? t.GetMethod(name, Flags, null, Type.EmptyTypes, null) ?? Array.Find(t.GetMethods(Flags), m => m.Name == name)
                        : (MemberInfo)t.GetField(name, Flags) ?? t.GetProperty(name, Flags);
                    if (found != null) return found;
                }
                throw new MissingMemberException(type.FullName, name);
            });
        }

        internal static T Get<T>(object target, string member)
        {
            if (target == null) return default;
            var info = Member(target.GetType(), member, false);
            var value = info is FieldInfo field ? field.GetValue(target) : ((PropertyInfo)info).GetValue(target);
            return value == null ? default : (T)value;
        }

        internal static void Set(object target, string member, object value)
        {
            var info = Member(target.GetType(), member, false);
            var type = info is FieldInfo f ? f.FieldType : ((PropertyInfo)info).PropertyType;
            if (value != null && !type.IsInstanceOfType(value) && value is IConvertible) value = Convert.ChangeType(value, type);
            if (info is FieldInfo field) field.SetValue(target, value); else ((PropertyInfo)info).SetValue(target, value);
        }

        internal static void Call(object target, string method, params object[] args)
        {
            var info = (MethodInfo)Member(target.GetType(), method, true);
            try { info.Invoke(target, args == null || args.Length == 0 ? null : args); }
            catch (TargetInvocationException error) when (error.InnerException != null) { throw error.InnerException; }
        }

        /// <summary>
        /// The level never drops below the one before the native recalculation, so a floor raised
        /// earlier survives the base run resetting it. Level 0 means no level is known yet.
        /// </summary>
        internal static void RaiseEnemyLevel(Run run, int level, int previousLevel)
        {
            if (!run || level <= 0) return;
            int floor = Math.Max(level, Math.Max(run.ambientLevelFloor, previousLevel));
            if (run.ambientLevelFloor != floor) Set(run, nameof(Run.ambientLevelFloor), floor);
            if (TeamManager.instance && TeamManager.instance.GetTeamLevel(TeamIndex.Monster) < (uint)floor)
                TeamManager.instance.SetTeamLevel(TeamIndex.Monster, (uint)floor);
        }

        /// <summary>
        /// Calls the base run's recalculation without virtual dispatch, so the hooked Simulacrum
        /// override is not entered again.
        /// </summary>
        internal static void BaseDifficulty(InfiniteTowerRun run)
        {
            var method = (MethodInfo)Member(typeof(Run), "RecalculateDifficultyCoefficentInternal", true);
            ((Action)Activator.CreateInstance(typeof(Action), run, method.MethodHandle.GetFunctionPointer()))();
        }
    }
}
