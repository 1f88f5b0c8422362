/*
 * Records, for each window, focus, process and field, the tick count of the latest
 * text-selection-change event from the foreground field, so AtLaunch can report recent selection
 * activity. SetEnabled flips recording, bumps generation and clears samples. A single background
 * MTA thread subscribes a UI Automation handler while enabled and unsubscribes when generation
 * changes or the clock closes. The changed event wakes that thread, and gate guards all shared
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Automation;

internal sealed class SelectionClock : IDisposable {
    private readonly object gate = new object();
    private readonly AutoResetEvent changed = new AutoResetEvent(false);
    /// <summary>
    /// Maps (window, focus, process, field id) to a GetTickCount64 value in milliseconds, with at
    /// most 32 entries kept.
    /// </summary>
    private readonly Dictionary<Tuple<IntPtr, IntPtr, uint, string>, ulong> samples =
        new Dictionary<Tuple<IntPtr, IntPtr, uint, string>, ulong>();
    private Thread thread;
    /// <summary>
    /// observing turns false once the thread exits. After that SetEnabled does nothing and Dispose
    /// no longer signals the event.
    /// </summary>
    private bool enabled, closed, observing = true;
    private int generation;

    internal void SetEnabled(bool value) {
        lock (gate) {
            if (value == enabled || closed || !observing) return;
            enabled = value;
            ++generation;
            samples.Clear();
            if (thread == null) {
                thread = new Thread(Observe) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.MTA);
                thread.Start();
            }
            changed.Set();
        }
    }

    /// <summary>
    /// Returns "tick:fieldId" pairs joined by commas for the matching window, focus and process, or
    /// "-" when there are none.
    /// </summary>
    internal string AtLaunch(Source source) {
        lock (gate) {
            var values = samples.Where(sample => sample.Key.Item1 == source.Window && sample.Key.Item2 == source.Focus && sample.Key.Item3 == source.Process)
                .Select(sample => sample.Value + ":" + sample.Key.Item4);
            var result = String.Join(",", values);
            return result.Length == 0 ? "-" : result;
        }
    }

    private void Observe() {
        try {
            while (true) {
                int current;
                lock (gate) {
                    if (closed) return;
                    // Zero marks the disabled state; generation is already at least 1 by the time
                    // enabled is first true.
                    current = enabled ? generation : 0;
                }
                if (current == 0) {
                    changed.WaitOne();
                    continue;
                }

                var root = AutomationElement.RootElement;
                // The handler captures current, so events from an older registration fail the
                // generation check in Changed.
                AutomationEventHandler handler = (sender, args) => Changed(sender as AutomationElement, current);
                Automation.AddAutomationEventHandler(TextPattern.TextSelectionChangedEvent, root, TreeScope.Descendants, handler);
                try {
                    while (true) {
                        lock (gate) {
                            if (closed || current != generation) break;
                        }
                        // Woken by SetEnabled or Dispose, then rechecks whether this registration
                        // is still current.
                        changed.WaitOne();
                    }
                }
                finally {
                    Automation.RemoveAutomationEventHandler(TextPattern.TextSelectionChangedEvent, root, handler);
                }
            }
        }
        catch (Exception) {
        }
        finally {
            // Runs under gate so Dispose and SetEnabled never signal the event after it has been
            // disposed.
            lock (gate) {
                observing = false;
                changed.Dispose();
            }
        }
    }

    /// <summary>
    /// Takes the timestamp before the slow automation calls. Events from a non-foreground process,
    /// an unfocused element or a password element are ignored.
    /// </summary>
    private void Changed(AutomationElement sender, int current) {
        var observed = Windows.GetTickCount64();
        try {
            var source = Source.Active(false);
            if (source == null || sender == null || sender.Current.ProcessId != (int)source.Process || !sender.Current.HasKeyboardFocus || sender.Current.IsPassword) return;

            var fieldId = Selection.FieldId(sender);
            lock (gate) {
                if (closed || !enabled || current != generation || fieldId == null || !source.IsActive(false)) return;
                var key = Tuple.Create(source.Window, source.Focus, source.Process, fieldId);
                ulong previous;
                // A stored tick newer than this one means a later event already won, so the older
                // value is not written over it.
                if (samples.TryGetValue(key, out previous) && previous > observed) return;
                samples[key] = observed;
                // When a 33rd key arrives, the entry with the smallest tick is evicted.
                if (samples.Count > 32) {
                    var oldest = samples.OrderBy(sample => sample.Value).First().Key;
                    samples.Remove(oldest);
                }
            }
        }
        catch (Exception) {
        }
    }

    /// <summary>
    /// If the thread never started, the event is disposed here; otherwise the thread is woken and
    /// disposes it on exit.
    /// </summary>
    public void Dispose() {
        lock (gate) {
            closed = true;
            samples.Clear();
            if (thread == null) changed.Dispose();
            else if (observing) changed.Set();
        }
    }
}
