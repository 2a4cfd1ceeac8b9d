/*
 * Wraps a BLE manager scan in an observable that alternates between scanning and pausing on
 * timers. Three local functions share one lock, a stop flag and three subscription fields: Resume
 * subscribes the observer to the scan and arms the stop timer, Pause drops the scan and arms the
 * resume timer, and Stop, handed back as the disposal action, sets the flag and releases every
 * subscription. The first Resume runs from a zero-delay timer, not inline.
 */
using System;
using System.Reactive.Linq;
using Serilog;

namespace Shiny.BluetoothLE
{
    public static class Extensions
    {
        /// <summary>
        /// Starts a scan at once. When scanTime is not zero, the scan is paused after scanTime
        /// elapses and resumed after scanPauseTime, cycle after cycle. A zero scanTime leaves the
        /// scan running until the subscription is disposed.
        /// </summary>
        public static IObservable<ScanResult> ScanIntervalImproved(this IBleManager bleManager,
            TimeSpan scanTime,
            TimeSpan scanPauseTime,
            ScanConfig? config = null)
        {
            return Observable.Create<ScanResult>(ob =>
            {
                // Guards scanStop and the subscription fields, since timer callbacks and disposal
                // may run on different threads.
                var scanLock = new object();
                var scanStop = false;
                IDisposable? scanPauseSub = null;

				var scanObs = (config == null) ? bleManager.Scan() : bleManager.Scan(config);


				IDisposable? scanSub = null;

                // Null when scanTime is zero, so Resume arms no stop timer and the scan is never
                // paused.
                var scanStopObs = (scanTime != TimeSpan.Zero) ? Observable.Timer(scanTime) : null;
                IDisposable? scanStopSub = null;

                // One timer sequence that Pause subscribes to anew each time, so every pause waits
                // the full scanPauseTime from that moment.
                var scanPauseObs = Observable.Timer(scanPauseTime);

                void Resume()
                {
                    lock (scanLock)
                    {
                        // After Stop, a late timer callback must not restart the scan.
                        if (scanStop)
                            return;

                        scanPauseSub?.Dispose();
                        Log.Information($"{nameof(ScanIntervalImproved)} is scheduling scan to execute for {scanTime.TotalSeconds} seconds.");
                        // The outer observer itself is subscribed, so scan results, errors and
                        // completion reach the caller directly.
                        scanSub = scanObs.Subscribe(ob);
                        scanStopSub = scanStopObs?.Subscribe(Pause);
                    }
                }

                void Pause(long _)
                {
                    lock (scanLock)
                    {
                        if (scanStop)
                            return;

                        Log.Information($"{nameof(ScanIntervalImproved)} is pausing for {scanPauseTime.TotalSeconds} seconds.");
                        scanSub?.Dispose();
                        scanStopSub?.Dispose();
                        // Pause ignores the tick value; the timer only schedules the next Resume.
                        scanPauseSub = scanPauseObs.Subscribe(_ => Resume());
                    }
                }

                void Stop()
                {
                    lock (scanLock)
                    {
                        scanStop = true;
                        Log.Information($"{nameof(ScanIntervalImproved)} is stopping the scan.");
                        scanSub?.Dispose();
                        scanStopSub?.Dispose();
                        scanPauseSub?.Dispose();
                    }
                }

                // Its subscription is discarded; if Stop runs before it fires, Resume sees
                // scanStop and returns without scanning.
                _ = Observable.Timer(TimeSpan.Zero)
                   .Subscribe(_ => Resume());

                // Disposing the subscription to the returned observable calls Stop.
                return Stop;
            });
        }
    }
}
