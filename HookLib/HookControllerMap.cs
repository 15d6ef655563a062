/*
 * Tracks one HookController per process id and tells listeners when allowed hooks appear or
 * disappear. Add creates a controller and hands it Remove, so the controller can later drop itself
 * from the map. Check re-evaluates each entry against a caller-supplied rule and discards
 * controllers whose allowed state no longer matches. The remaining methods send data packages or
 * overlay changes to the controllers, or count the controllers that hold an overlay. Every public
 * method locks on the instance, and events are raised while that lock is held.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UtilityLib;

namespace HookLib
{
    internal class HookControllerMap
    {
        public HookEventHandler HookAdded;
        public HookEventHandler HookRemoved;

        /// <summary>
        /// Check calls this with each controller's app info to decide again whether the process is
        /// allowed.
        /// </summary>
        public delegate bool IsAllowedAction(HookAccessItem.HOOK_APP_INFO_V1 appInfo);

        readonly Dictionary<uint, HookController> _map;
        readonly string _pipeName;
        readonly string _eventName;

        public HookControllerMap(string pipeName, string eventName, HookEventHandler hookAdded, HookEventHandler hookRemoved)
        {
            _pipeName = pipeName;
            _eventName = eventName;
            HookAdded = hookAdded;
            HookRemoved = hookRemoved;
            _map = new Dictionary<uint, HookController>();
        }

        /// <summary>
        /// Returns 0 when an allowed controller was added, 1 when a disallowed one was added, and 2
        /// when the id is already present or construction threw. In those last two cases
        /// allowListUpdateEvent stays IntPtr.Zero.
        /// </summary>
        public uint Add(uint processId, bool isAllowed, HookAccessItem.HOOK_APP_INFO_V1 appInfo, out IntPtr allowListUpdateEvent)
        {
            uint result = 2u;
            allowListUpdateEvent = IntPtr.Zero;

            lock (this)
            {
                try
                {
                    if (!_map.ContainsKey(processId))
                    {
                        // If the constructor throws, nothing is stored and the result remains 2.
                        _map[processId] = new HookController(_pipeName, _eventName, processId, isAllowed, appInfo, Remove, out allowListUpdateEvent);
                        // Only allowed processes are announced, so HookAdded and HookRemoved stay
                        // paired.
                        if (isAllowed) { HookAdded?.Invoke(this, new HookEventArgs(processId)); }
                        result = isAllowed ? 0u : 1u;
                    }
                }
                catch (Exception ex)
                {
                    TracingManager.WriteLine(TraceLevel.Warning, ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns 0 after a removal, and 1 when the id is unknown or closing the controller threw.
        /// </summary>
        public uint Remove(uint processId)
        {
            uint result = 1u;

            lock (this)
            {
                try
                {
                    if (_map.ContainsKey(processId))
                    {
                        HookController controller = _map[processId];
                        // IsAllowed is read before Close, so the event decision does not depend on
                        // the controller's state after closing.
                        bool isAllowed = controller.IsAllowed;
                        // If Close throws, the entry stays in the map and the result remains 1.
                        controller.Close();
                        _map.Remove(processId);
                        if (isAllowed)
                        {
                            HookRemoved?.Invoke(this, new HookEventArgs(processId));
                        }
                        result = 0u;
                    }
                }
                catch (Exception ex)
                {
                    TracingManager.WriteLine(TraceLevel.Warning, ex);
                }
            }

            return result;
        }

        public bool Find(uint processId)
        {
            bool result = false;

            lock (this)
            {
                try
                {
                    result = _map.ContainsKey(processId);
                }
                catch (Exception ex)
                {
                    TracingManager.WriteLine(TraceLevel.Warning, ex);
                }
            }

            return result;
        }

        /// <summary>
        /// The loop walks a ToList snapshot, so entries can be removed from _map during iteration.
        /// For example, a process added as disallowed that the rule now allows is removed without
        /// an event, which leaves its id free for a fresh Add.
        /// </summary>
        public void Check(IsAllowedAction isAllowedAction)
        {
            lock (this)
            {
                foreach (var item in _map.ToList())
                {
                    try
                    {
                        if (isAllowedAction(item.Value.AppInfo) != item.Value.IsAllowed)
                        {
                            var key = item.Key;
                            HookController controller = _map[key];
                            bool isAllowed = controller.IsAllowed;
                            // The controller's allow-list update event is signalled before the
                            // controller is closed and dropped.
                            item.Value.SetAllowListUpdateEvent();
                            controller.Close();
                            _map.Remove(key);
                            if (isAllowed)
                            {
                                HookRemoved?.Invoke(this, new HookEventArgs(key));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        TracingManager.WriteLine(TraceLevel.Warning, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the overlay to the given process if it is registered. It then returns how many
        /// controllers across all processes hold that overlay id. If an exception occurs, the count
        /// reached so far is returned.
        /// </summary>
        public uint ChangeOverlay(uint processId, HookController.HOOK_OVERLAY_INFO_V1 overlayInfo)
        {
            uint result = 0;

            lock (this)
            {
                try
                {
                    if (_map.ContainsKey(processId))
                    {
                        _map[processId].ChangeOverlay(overlayInfo);
                    }
                    foreach (var item in _map)
                    {
                        if (item.Value.Overlay.ContainsKey(overlayInfo.OverlayId))
                        {
                            ++result;
                        }
                    }
                }
                catch (Exception ex)
                {
                    TracingManager.WriteLine(TraceLevel.Warning, ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Unlike ChangeOverlay, this count has no exception handling.
        /// </summary>
        public uint FindOverlay(int overlayId)
        {
            uint result = 0;

            lock (this)
            {
                foreach (var item in _map)
                {
                    if (item.Value.Overlay.ContainsKey(overlayId))
                    {
                        ++result;
                    }
                }
            }
            return result;
        }

        public void Update(byte[] package)
        {
            // Null or empty packages are ignored and are never sent to controllers.
            if (package == null || package.Length == 0)
            {
                return;
            }
            lock (this)
            {
                foreach (var item in _map)
                {
                    // Each failure is swallowed, so one failing controller does not stop delivery
                    // to the others.
                    try { item.Value.Update(package); }
                    catch { }
                }
            }
        }

        public void Update(byte[] package, uint processId)
        {
            if (package == null || package.Length == 0)
            {
                return;
            }
            lock (this)
            {
                // Packages for unregistered process ids are silently dropped.
                if (_map.ContainsKey(processId))
                {
                    try { _map[processId].Update(package); }
                    catch { }
                }
            }
        }
    }
}
