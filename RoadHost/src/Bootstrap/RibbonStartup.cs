/*
 * Waits until the host ribbon exists and is shown, then calls RoadHost.RibbonBuilder.Build. Start
 * subscribes to system-variable and document events. Ribbon-state changes and ribbon item
 * initialization go through a 350 ms debounce timer, while document events try at once.
 * TryInitializeUi either builds the ribbon, or sends a RIBBON command and starts a 250 ms retry
 * timer that calls it again. All state is static flags and two Windows Forms timers, so Stop must
 * undo every hook and timer that Start and later attempts set up.
 */
using System;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Timer = System.Windows.Forms.Timer;

namespace Bootstrap
{
    internal static class RibbonStartup
    {
        /// <summary>
        /// With these values retries stop after 20 ticks, about 5 seconds after a debounce cycle
        /// resets the count.
        /// </summary>
        private const int RetryIntervalMs = 250;
        private const int MaxRetries = 20;

        /// <summary>
        /// Every event restarts this interval, so a burst of events closer together than 350 ms
        /// collapses into one attempt.
        /// </summary>
        private const int DebounceIntervalMs = 350;

        private static bool isStarted;
        private static bool itemInitializedHooked;
        /// <summary>
        /// Stops RequestRibbon from queueing the command again until a build or a
        /// RIBBONSTATE/WSCURRENT change clears it.
        /// </summary>
        private static bool ribbonCommandSent;
        private static int retryCount;

        private static Timer debounceTimer;
        private static Timer retryTimer;
        /// <summary>
        /// Repeated calls do nothing. The resets let a Start after Stop begin with fresh flags and
        /// a fresh retry count.
        /// </summary>
        public static void Start()
        {
            if (isStarted)
            {
                return;
            }

            isStarted = true;
            itemInitializedHooked = false;
            ribbonCommandSent = false;
            retryCount = 0;

            Application.SystemVariableChanged += OnSystemVariableChanged;
            Application.DocumentManager.DocumentActivated += OnDocumentChanged;
            Application.DocumentManager.DocumentCreated += OnDocumentChanged;

            ScheduleInit();
        }

        public static void Stop()
        {
            if (!isStarted)
            {
                return;
            }

            // Clearing this first makes any tick that still arrives return early in ScheduleInit,
            // TryInitializeUi or OnRetryTick.
            isStarted = false;

            UnhookItemInitialized();
            Application.SystemVariableChanged -= OnSystemVariableChanged;
            Application.DocumentManager.DocumentActivated -= OnDocumentChanged;
            Application.DocumentManager.DocumentCreated -= OnDocumentChanged;

            DisposeDebounceTimer();
            StopRetryTimer();
        }

        private static void OnRibbonItemInitialized(object sender, RibbonItemEventArgs e)
        {
            ScheduleInit();
        }

        private static void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            if (object.ReferenceEquals(e, null) || string.IsNullOrWhiteSpace(e.Name))
            {
                return;
            }

            string name = e.Name.Trim();
            if (name.Equals("RIBBONSTATE", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("WSCURRENT", StringComparison.OrdinalIgnoreCase))
            {
                // Clearing the flag lets a ribbon that was closed, or lost in a workspace switch,
                // be requested again.
                ribbonCommandSent = false;
                ScheduleInit();
            }
        }
        private static void OnDocumentChanged(object sender, DocumentCollectionEventArgs e)
        {
            // Skips the debounce and leaves retryCount unchanged.
            TryInitializeUi();
        }

        private static void ScheduleInit()
        {
            if (!isStarted)
            {
                return;
            }

            // Created lazily because OnDebounceTick disposes the timer after each firing.
            if (debounceTimer == null)
            {
                debounceTimer = new Timer { Interval = DebounceIntervalMs };
                debounceTimer.Tick += OnDebounceTick;
            }

            // Restarting resets the interval: events at 0 ms and 200 ms give a single tick at
            // about 550 ms.
            debounceTimer.Stop();
            debounceTimer.Start();
        }

        private static void OnDebounceTick(object sender, EventArgs e)
        {
            // Disposing makes each debounce one-shot. Resetting retryCount gives the new cycle its
            // full 20 retries.
            DisposeDebounceTimer();
            retryCount = 0;
            TryInitializeUi();
        }

        private static void TryInitializeUi()
        {
            if (!isStarted)
            {
                return;
            }

            try
            {
                if (object.ReferenceEquals(ComponentManager.Ribbon, null))
                {
                    // The ribbon does not exist yet, so ItemInitialized is hooked as well; its
                    // events schedule a debounced attempt alongside the retry timer.
                    RequestRibbon();
                    HookItemInitialized();
                    StartRetryTimer();
                    return;
                }

                if (!IsRibbonVisible())
                {
                    RequestRibbon();
                    StartRetryTimer();
                    return;
                }

                BuildRibbon();
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so a failure inside a timer or event
                // handler stays out of the host.
                WriteMessage("\n[ROADHOST] ERROR in UI init: " + ex.Message);
                WriteMessage("\n[ROADHOST] " + ex);
            }
        }

        private static bool IsRibbonVisible()
        {
            if (object.ReferenceEquals(ComponentManager.Ribbon, null))
            {
                return false;
            }

            try
            {
                // Only a value of 0 counts as hidden. A null value or a read or conversion failure
                // falls through to true, so a build is tried.
                object value = Application.GetSystemVariable("RIBBONSTATE");
                if (value != null && Convert.ToInt32(value) == 0)
                {
                    return false;
                }
            }
            catch
            {
            }

            return true;
        }

        private static void BuildRibbon()
        {
            if (object.ReferenceEquals(ComponentManager.Ribbon, null))
            {
                return;
            }

            // Removing the hook and the retry timer first stops further attempts from being
            // scheduled once a build runs.
            UnhookItemInitialized();
            StopRetryTimer();
            RoadHost.RibbonBuilder.Build();
            ribbonCommandSent = false;
        }

        private static void RequestRibbon()
        {
            if (ribbonCommandSent)
            {
                return;
            }

            // With no active document nothing is sent and the flag stays false, so a later attempt
            // can send the command.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (object.ReferenceEquals(doc, null))
            {
                return;
            }

            ribbonCommandSent = true;
            // The trailing space acts as Enter. The flags ask the host to activate the document
            // and not echo the command.
            doc.SendStringToExecute("_.RIBBON ", true, false, false);
        }

        private static void HookItemInitialized()
        {
            // The flag keeps the handler subscribed at most once.
            if (itemInitializedHooked)
            {
                return;
            }

            ComponentManager.ItemInitialized += OnRibbonItemInitialized;
            itemInitializedHooked = true;
        }

        private static void UnhookItemInitialized()
        {
            if (!itemInitializedHooked)
            {
                return;
            }

            ComponentManager.ItemInitialized -= OnRibbonItemInitialized;
            itemInitializedHooked = false;
        }

        private static void DisposeDebounceTimer()
        {
            if (debounceTimer == null)
            {
                return;
            }

            debounceTimer.Stop();
            debounceTimer.Tick -= OnDebounceTick;
            debounceTimer.Dispose();
            debounceTimer = null;
        }

        private static void StartRetryTimer()
        {
            // While a retry timer runs, another call keeps it and its current count.
            if (retryTimer != null)
            {
                return;
            }

            retryTimer = new Timer { Interval = RetryIntervalMs };
            retryTimer.Tick += OnRetryTick;
            retryTimer.Start();
        }

        private static void StopRetryTimer()
        {
            if (retryTimer == null)
            {
                return;
            }

            retryTimer.Stop();
            retryTimer.Tick -= OnRetryTick;
            retryTimer.Dispose();
            retryTimer = null;
        }

        private static void OnRetryTick(object sender, EventArgs e)
        {
            if (!isStarted)
            {
                StopRetryTimer();
                return;
            }

            retryCount++;
            // For example, the 21st tick stops the timer without trying again; only a later failed
            // attempt starts a new timer.
            if (retryCount > MaxRetries)
            {
                StopRetryTimer();
                return;
            }

            TryInitializeUi();
        }
        private static void WriteMessage(string message)
        {
            // Messages are dropped when no document is active.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (!object.ReferenceEquals(doc, null))
            {
                doc.Editor.WriteMessage(message);
            }
        }
    }
}
