/*
 * Keeps one avatar display per Steam id for lobby rows, driven by polling: each Get call moves
 * that id's Entry through starting a request, waiting, timing out or completing, and possibly
 * retrying, timed by the caller's clock value. EnterMatch runs on round or lobby transitions and
 * wipes the cache through Clear. Clear gives created displays to the release callback and stops
 * tracking requests that are still running. The delegates passed to the constructor do the
 * fetching, display building, releasing and error reporting.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace HelmetAvatars
{
    // Bounded, retrying Steam avatar lookups for the lobby player rows. Avatar
    // images load asynchronously, so a lookup that has not finished -- or that
    // timed out or failed -- yields no display for that poll rather than a stall.
    internal sealed class LobbyAvatars<TImage, TDisplay>
        where TImage : class
        where TDisplay : class
    {
        /// <summary>
        /// Two attempts in total: the first request plus at most one retry after a null image or a
        /// failure.
        /// </summary>
        private const int MaxAttempts = 2;
        /// <summary>
        /// Both durations are compared with the now value passed to Get, so they use the caller's
        /// clock units; the timeout counts from the start of a request, and the retry delay from
        /// the end of an attempt.
        /// </summary>
        private const double RequestTimeoutSeconds = 15.0;
        private const double RetryDelaySeconds = 10.0;

        private readonly Func<ulong, Task<TImage>> request;
        private readonly Func<TImage, TDisplay> createDisplay;
        private readonly Action<TDisplay> releaseDisplay;
        private readonly Action<Exception> reportError;
        /// <summary>
        /// Null until the first EnterMatch, so that first call always counts as a new round and
        /// wipes; Clear sets it back to null.
        /// </summary>
        private int? roundId;
        /// <summary>
        /// Zero means no lobby id seen yet, so the first reported id never counts as a lobby
        /// change.
        /// </summary>
        private ulong lastKnownLobbyId;
        private readonly Dictionary<ulong, Entry> entries = new Dictionary<ulong, Entry>();

        public LobbyAvatars(
            Func<ulong, Task<TImage>> request,
            Func<TImage, TDisplay> createDisplay,
            Action<TDisplay> releaseDisplay,
            Action<Exception> reportError)
        {
            this.request = request;
            this.createDisplay = createDisplay;
            this.releaseDisplay = releaseDisplay;
            this.reportError = reportError;
        }

        // Clears every entry whenever a different round becomes active. If the
        // session transition supplied a non-zero visible lobby id, a changed
        // non-zero id from the same round is also cleared. Returns true when a
        // wipe happened.
        public bool EnterMatch(int activeRoundId, ulong visibleLobbyId)
        {
            var sessionChanged = roundId != activeRoundId;
            // Example: with round 3 and lobby 100 stored, EnterMatch(3, 200) wipes and stores 200,
            // while EnterMatch(3, 0) neither wipes nor forgets 100.
            var lobbyChanged = visibleLobbyId != 0
                && lastKnownLobbyId != 0
                && visibleLobbyId != lastKnownLobbyId;

            if (sessionChanged || lobbyChanged)
            {
                Clear();
            }

            // Set after Clear, which resets both fields, so the new round and lobby are kept after
            // the wipe.
            roundId = activeRoundId;
            if (visibleLobbyId != 0)
            {
                lastKnownLobbyId = visibleLobbyId;
            }

            return sessionChanged || lobbyChanged;
        }

        // The avatar display for one player row, or null (no avatar this poll).
        public TDisplay Get(ulong steamId, double now)
        {
            if (steamId == 0)
            {
                return null;
            }

            if (!entries.TryGetValue(steamId, out Entry entry))
            {
                // A fresh entry has RetryAt zero, so its first request starts on this same poll
                // for any non-negative now.
                entry = new Entry();
                entries.Add(steamId, entry);
            }

            // An entry that is finished without a display stays blank, with no further requests,
            // until the next Clear.
            if (entry.Display != null || entry.Finished)
            {
                return entry.Display;
            }

            var pending = entry.Pending;
            if (pending != null)
            {
                // A timed-out request ends the entry without a retry, however many attempts
                // remain.
                if (now >= entry.Deadline && !pending.IsCompleted)
                {
                    // Abandon a stuck request and observe any later fault.
                    IgnoreFault(pending);
                    entry.Pending = null;
                    entry.Finished = true;
                }
                else if (pending.IsCompleted)
                {
                    entry.Pending = null;
                    try
                    {
                        // The task has already completed, so GetResult does not block; a faulted
                        // request rethrows here and counts as a failed attempt.
                        var image = pending.GetAwaiter().GetResult();
                        if (image != null)
                        {
                            entry.Display = createDisplay(image);
                        }
                    }
                    catch (Exception exception)
                    {
                        reportError(exception);
                    }

                    // Example: a first attempt that returns null at now 3 leaves Finished false
                    // and RetryAt 13, so the second attempt starts on the first poll at or after
                    // 13.
                    entry.Finished = entry.Display != null || entry.Attempts >= MaxAttempts;
                    entry.RetryAt = now + RetryDelaySeconds;
                }

                return entry.Display;
            }

            if (now >= entry.RetryAt)
            {
                entry.Attempts++;
                entry.Deadline = now + RequestTimeoutSeconds;
                try
                {
                    entry.Pending = request(steamId);
                }
                catch (Exception exception)
                {
                    reportError(exception);
                    entry.Finished = entry.Attempts >= MaxAttempts;
                    entry.RetryAt = now + RetryDelaySeconds;
                }
            }

            // A poll that starts a request, or that falls inside the retry delay, shows no avatar.
            return null;
        }

        public void Clear()
        {
            foreach (var entry in entries.Values)
            {
                var display = entry.Display;
                if (display != null)
                {
                    releaseDisplay(display);
                }

                var pending = entry.Pending;
                if (pending != null)
                {
                    // Pending requests are not cancelled; their results are dropped, and only a
                    // later fault is observed.
                    IgnoreFault(pending);
                }
            }

            entries.Clear();
            roundId = null;
            lastKnownLobbyId = 0;
        }

        private static void IgnoreFault(Task<TImage> pending)
        {
            // With these options the continuation runs only when the task faults; reading
            // Exception marks the fault as observed, so it is not raised as an unobserved task
            // exception.
            pending.ContinueWith(
                completed => { _ = completed.Exception; },
                TaskContinuationOptions.ExecuteSynchronously
                    | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.NotOnRanToCompletion);
        }

        private sealed class Entry
        {
            public TDisplay Display;
            public Task<TImage> Pending;
            public double Deadline;
            public double RetryAt;
            public int Attempts;
            public bool Finished;
        }
    }
}
