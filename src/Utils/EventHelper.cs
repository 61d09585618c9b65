/*
 * InvokeOnMainThread goes through a delegate's handlers one by one. It runs a handler on its
 * target's thread when that target is an ISynchronizeInvoke that requires it, and on the caller's
 * thread otherwise. RemoveAllEventHandlers uses reflection to reach the field behind each event,
 * found by the event's name, and writes back the delegate with the handlers removed.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace GenLib.Utils {

    public class MessageEventArgs : EventArgs {
        public readonly string Message;

        public MessageEventArgs(string message) {
            Message = message;
        }
    }

    public static class EventHelper {
        /// <summary> Calls each handler, on its control's thread where the handler belongs to a control that needs invoking. </summary>
        public static void InvokeOnMainThread(this EventHandler handler, object sender, EventArgs args) {
            Invoke(handler, sender, args);
        }

        public static void InvokeOnMainThread<T>(this EventHandler<T> handler, object sender, T args) {
            Invoke(handler, sender, args);
        }

        private static void Invoke(Delegate handlers, object sender, object args) {
            if (handlers == null) {
                return;
            }

            foreach (var handler in handlers.GetInvocationList()) {
                var control = handler.Target as ISynchronizeInvoke;

                if (control != null && control.InvokeRequired) {
                    // ISynchronizeInvoke.Invoke waits for the handler to finish, so handlers still
                    // run in order, one at a time.
                    control.Invoke(handler, new[] { sender, args });
                }
                else {
                    // DynamicInvoke wraps a handler's exception in TargetInvocationException, and
                    // handlers after it are not called.
                    handler.DynamicInvoke(sender, args);
                }
            }
        }

        /// <summary> Removes the handlers of every event of the source, or only the subscriber's when one is named. </summary>
        public static void RemoveAllEventHandlers(object source, object subscriber = null) {
            const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

            // DeclaredOnly lists only each type's own events, so the loop climbs the base types to
            // reach inherited ones.
            for (var type = source.GetType(); type != null; type = type.BaseType) {
                foreach (var ev in type.GetEvents(Declared)) {
                    // Events with custom add and remove have no field of that name and are
                    // skipped.
                    var field = type.GetField(ev.Name, Declared);
                    var handlers = field == null ? null : field.GetValue(source) as Delegate;

                    if (handlers == null) {
                        continue;
                    }

                    foreach (var handler in handlers.GetInvocationList()) {
                        if (subscriber == null || handler.Target == subscriber) {
                            // GetInvocationList returned a copy, so replacing handlers with the
                            // smaller delegate does not disturb the loop. The delegate becomes
                            // null once all handlers are removed.
                            handlers = Delegate.Remove(handlers, handler);
                        }
                    }

                    field.SetValue(source, handlers);
                }
            }
        }
    }
}
