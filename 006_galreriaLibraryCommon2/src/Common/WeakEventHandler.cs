/*
 * Event handler list that holds its subscribers only through weak references, so subscribing does
 * not keep the target objects alive. Instances are immutable. Add and Remove return new lists
 * without the entries whose targets have been collected, and callers keep the returned value. On
 * first use, each entry compiles a delegate for its method and target type, and the compiled
 * delegate is cached across entries.
 */
using System.Collections.Generic; // for '.ToArray()'.
using System.Linq;
using System.Text; // for 'StringBuilder'
using System.Reflection; // for 'MethodInfo'
using System; // for 'WeakReference'.
using System.Linq.Expressions; // for 'Expression'.

namespace Zenlelio.DortaRa.InvoluteNX.Common
{

    public sealed class WeakEventHandler<T>
        where T : EventArgs
    {
        private sealed class WeakDelegate
        {
            /// <summary>
            /// Shared by all entries of this T, keyed by target type and method, so each pair is
            /// compiled once. It is guarded by lock because handlers can be compiled from several
            /// threads.
            /// </summary>
            private static Dictionary<KeyValuePair<Type, MethodInfo>, Delegate> _CompileCache =
      new Dictionary<KeyValuePair<Type, MethodInfo>, Delegate>();
            private WeakReference _Target;
            private MethodInfo _Method;
            private Delegate _Delegate;

            public WeakDelegate(EventHandler<T> handler)
            {
                // Only the target is held weakly; the method info is kept strongly.
                this._Target = new WeakReference(handler.Target);
                this._Method = handler.Method;
            }

            public object Target
            {
                get { return _Target.Target; }
            }

            public bool IsAlive
            {
                get { return _Target.IsAlive; }
            }

            public MethodInfo Method
            {
                get { return _Method; }
            }

            public void Invoke(object sender, EventArgs e)
            {
                // The target is read into a local before the liveness check, and that local keeps
                // the object alive for the call.
                var target = _Target.Target;
                if (_Target.IsAlive)
                {
                    // Compiles lazily on the first invocation, using the runtime type of the
                    // target.
                    if (this._Delegate == null) this._Delegate = Compile(target.GetType(), this._Method);
                    this._Delegate.DynamicInvoke(target, sender, e);
                }
            }

            public bool Equals(EventHandler<T> handler)
            {
                var target = _Target.Target;
                // An entry matches only while its target is alive and both the target reference
                // and the method match.
                return _Target.IsAlive &&
                       (target == handler.Target) &&
                       (this._Method == handler.Method);
            }

            private static Delegate Compile(Type targetType, MethodInfo method)
            {
                Delegate lRet = null;
                KeyValuePair<Type, MethodInfo> key = new KeyValuePair<Type, MethodInfo>(targetType, method);
                lock (_CompileCache)
                {
                    // Releases the lock before compiling. Two threads may then compile the same
                    // key, and the later one overwrites the earlier cache entry with an equivalent
                    // delegate.
                    if (!_CompileCache.TryGetValue(key, out lRet))
                    {
                        lRet = null;
                    }
                }
                if (lRet == null)
                {
                    var target = Expression.Parameter(targetType, "target");
                    var sender = Expression.Parameter(typeof(object), "sender");
                    var e = Expression.Parameter(typeof(T), "e");

                    // Builds a lambda (target, sender, e) that calls the method on target, so the
                    // weakly held object can be passed as an argument at call time.
                    lRet = Expression.Lambda(
                      Expression.Call(target, method, sender, e),
                      target,
                      sender,
                      e
                    ).Compile();
                    lock (_CompileCache)
                    {
                        _CompileCache[key] = lRet;
                    }

                }

                return lRet;
            }
        }

        /// <summary>
        /// Shared empty list to start from, for example field =
        /// WeakEventHandler&lt;T&gt;.Empty.Add(h).
        /// </summary>
        public static readonly WeakEventHandler<T> Empty = new WeakEventHandler<T>();
        private WeakDelegate[] _InvocationList = new WeakDelegate[0];

        private WeakEventHandler()
        {
        }

        private WeakEventHandler(WeakDelegate[] invocationList)
        {
            this._InvocationList = invocationList;
        }


        public WeakEventHandler<T> Add(EventHandler<T> handler)
        {
            // Duplicates are not checked, so adding the same handler twice makes it run twice.
            return new WeakEventHandler<T>(
              this._InvocationList
                .Where(o => o.IsAlive)
                .Concat(new[] { new WeakDelegate(handler) })
                .ToArray());
        }

        public WeakEventHandler<T> Remove(EventHandler<T> handler)
        {
            // Drops every entry that matches the handler, not just the first.
            return new WeakEventHandler<T>(
              this._InvocationList.Where(o => o.IsAlive).Where(o => !o.Equals(handler)).ToArray());
        }

        public void Invoke(object sender, T e)
        {
            // Iterates the array this instance was built with. Concurrent Add or Remove calls
            // create new instances and do not change this loop.
            foreach (var handler in this._InvocationList)
                handler.Invoke(sender, e);
        }
    }
}
