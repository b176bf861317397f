// Stand-in for MonoMod.RuntimeDetour (no runtime detouring here): a Hook made from a MethodBase and a hook delegate
// is kept in a table; the stand-in of the hooked native method runs the chain through Hook.Invoke, e.g.
//   public void PayCost(PayCostContext c, PayCostResults r) => MonoMod.RuntimeDetour.Hook.Invoke(
//       System.Reflection.MethodBase.GetCurrentMethod(), a => { PayCostNative((PayCostContext)a[1], (PayCostResults)a[2]); return null; }, this, c, r);
// The hook delegate gets (orig, self, args...) for an instance method, (orig, args...) for a static one;
// the last hook made is outermost, and Dispose removes it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace MonoMod.RuntimeDetour
{
    public partial class Hook : IDisposable
    {
        public static readonly Dictionary<RuntimeMethodHandle, List<Hook>> Active = new();
        public MethodBase Method { get; } public Delegate Target { get; }

        public Hook(MethodBase from, Delegate to)
        {
            Method = from ?? throw new ArgumentNullException(nameof(from)); Target = to ?? throw new ArgumentNullException(nameof(to));
            var wanted = (from.IsStatic ? Array.Empty<Type>() : new[] { from.DeclaringType }).Concat(from.GetParameters().Select(p => p.ParameterType)).ToArray();
            var got = to.GetType().GetMethod("Invoke").GetParameters().Select(p => p.ParameterType).ToArray();
            if (got.Length != wanted.Length + 1 || !typeof(Delegate).IsAssignableFrom(got[0]) || !wanted.Zip(got.Skip(1), (w, g) => g.IsAssignableFrom(w)).All(x => x))
                throw new ArgumentException($"Hook for {from.DeclaringType}.{from.Name} has an incompatible signature");
            lock (Active) { if (!Active.TryGetValue(from.MethodHandle, out var list)) Active[from.MethodHandle] = list = new(); list.Add(this); }
        }

        public void Dispose() { lock (Active) if (Active.TryGetValue(Method.MethodHandle, out var list)) list.Remove(this); }

        // Runs the hook chain of `method` around `native`; `selfAndArgs` is (self, args...) for an instance method.
        public static object Invoke(MethodBase method, Func<object[], object> native, params object[] selfAndArgs)
        {
            Hook[] hooks; lock (Active) hooks = Active.TryGetValue(method.MethodHandle, out var list) ? list.ToArray() : Array.Empty<Hook>();
            var chain = native;
            foreach (var hook in hooks) { var inner = chain; var h = hook; chain = a => h.Call(inner, a); }
            return chain(selfAndArgs);
        }

        object Call(Func<object[], object> inner, object[] selfAndArgs)
        {
            var orig = Wrap(Target.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType, inner);
            try { return Target.DynamicInvoke(new object[] { orig }.Concat(selfAndArgs).ToArray()); }
            catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        // Makes a delegate of the hook's `orig` type that forwards its arguments to the inner chain.
        static Delegate Wrap(Type type, Func<object[], object> inner)
        {
            var invoke = type.GetMethod("Invoke"); var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression call = Expression.Invoke(Expression.Constant(inner), Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object)))));
            return Expression.Lambda(type, invoke.ReturnType == typeof(void) ? call : Expression.Convert(call, invoke.ReturnType), ps).Compile();
        }
    }
}

namespace On
{
    // The chain of an On.* hook event, as MonoMod's generated hooks run it: each subscribed hook wraps the chain so
    // far, so the last subscribed is outermost and the stand-in's native method innermost.
    internal static class HookChain
    {
        internal static T Compose<T, H>(T native, H hooks, Func<H, T, T> wrap) where H : Delegate
        {
            var chain = native;
            if (hooks != null) foreach (H hook in hooks.GetInvocationList()) chain = wrap(hook, chain);
            return chain;
        }
    }
}
