/*
 * Drives mood radio playback: picks a station for a mood from the repository, opens its stream
 * with NAudio off the UI thread, checks it once a second, and handles failover, reconnects, fades
 * and the sleep timer around it. PlayMood, ShuffleStation and Toggle feed PlayStation, which bumps
 * gen, ramps out the old output and posts the opened reader and WaveOutEvent back through the
 * dispatcher; anything carrying an older gen is discarded. CheckHealth, run by the beat timer,
 * turns reader position changes into Phase changes and decides when to retry or give up. Listening
 * time, selections and failures go to Stats, and visible changes are announced through
 * StateChanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;
using NAudio.Wave;

namespace MoodOn.Core
{
    public sealed class PlayerEngine : IDisposable
    {
        /// <summary>
        /// Connecting lasts from PlayStation until CheckHealth sees the reader position advance;
        /// Paused comes only from Toggle, and Idle from GiveUp or the end of the sleep timer.
        /// </summary>
        public enum Phase { Idle, Connecting, Playing, Paused }

        /// <summary>播放音量基准（避免刺耳）</summary>
        public const float BaseGain = 0.8f;

        /// <summary>
        /// Raised synchronously by FireChanged on the thread that made the change; background
        /// results reach it only after being posted to the dispatcher.
        /// </summary>
        public event Action StateChanged;

        public Mood? CurrentMood { get; private set; }
        public Station CurrentStation { get; private set; }
        public Phase CurrentPhase { get; private set; }
        public string SongText { get; private set; }
        public string StatusText { get; private set; }
        /// <summary>
        /// True from a SetSleep call with a positive minute count until the deadline passes or a
        /// non-positive call cancels it.
        /// </summary>
        public bool SleepActive { get { return sleepDeadline.HasValue; } }
        public string SleepRemainText { get; private set; }
        /// <summary>载入电台目录时遇到的问题（无则空）</summary>
        public string CatalogNote { get { return repo.LoadError; } }

        private readonly Dispatcher ui;
        private readonly StationRepository repo = new StationRepository();
        private readonly IcyMetadataReader icy = new IcyMetadataReader();
        /// <summary>
        /// Per-mood draw order still to be played; DrawNext filters it against the current pool and
        /// reshuffles when it runs out, so each pooled station comes up once per shuffle cycle.
        /// </summary>
        private readonly Dictionary<Mood, List<Station>> queues = new Dictionary<Mood, List<Station>>();
        /// <summary>
        /// Ids that failed to open or stalled; PoolFor skips them, and nothing in this class clears
        /// the set, so they stay excluded for the engine's lifetime.
        /// </summary>
        private readonly HashSet<string> sessionFailed = new HashSet<string>();
        /// <summary>
        /// Ids of replacement stations tried since the last StartRound; AttemptNext gives up once
        /// three are in it.
        /// </summary>
        private readonly HashSet<string> roundStations = new HashSet<string>();

        private MediaFoundationReader reader;
        private WaveOutEvent output;
        /// <summary>
        /// Reader position at the last tick that saw progress; reset to 0 whenever a new reader
        /// starts, since its position begins again.
        /// </summary>
        private long lastPos;
        /// <summary>
        /// Bumped by every PlayStation, pause and StopEverything; async results and fades compare a
        /// captured copy and drop themselves when it has moved on.
        /// </summary>
        private int gen;
        /// <summary>
        /// Time of the last PlayStation call; drives the 15 s open timeout, the 8 s no-audio
        /// timeout and the start latency sent to Stats.
        /// </summary>
        private DateTime? requestStart;

        /// <summary>
        /// Whether the current station has produced audio; it selects between the start-up and
        /// stall branches of CheckHealth, and a reconnect keeps it true.
        /// </summary>
        private bool everPlayed;
        /// <summary>
        /// Set while paused so CheckHealth does nothing.
        /// </summary>
        private bool userPaused;
        /// <summary>
        /// Advanced by every StartIcy; a title posted by an earlier reader compares its captured
        /// copy and is ignored.
        /// </summary>
        private int icyGen;

        // timers
        private DispatcherTimer beat;
        /// <summary>
        /// End of the current 25 s round; null after first audio, which disables the round check in
        /// AttemptNext until the next StartRound.
        /// </summary>
        private DateTime? roundDeadline;
        /// <summary>
        /// Set on the first tick that sees no progress after audio had started; the station gets 10
        /// s from that point to recover.
        /// </summary>
        private DateTime? stallDeadline;
        /// <summary>
        /// Reconnects made in the current stall; the values 0 and 1 each allow one more, at 1 s and
        /// 3 s.
        /// </summary>
        private int reconnectTried;
        /// <summary>
        /// The running fade-in, if any; new stations, pauses and stops cancel it, and StartFadeIn
        /// cancels it before starting another.
        /// </summary>
        private DispatcherTimer fadeInTimer;

        // sleep timer
        private DateTime? sleepDeadline;
        private DispatcherTimer sleepTick;
        /// <summary>
        /// Last text published to SleepRemainText, so the tick fires StateChanged only when the
        /// text changes.
        /// </summary>
        private string lastSleepText;

        // listen-time accounting (sum of playback time without pauses)
        private DateTime? listenStart;
        /// <summary>
        /// Seconds of playback added by EndListen since the last CloseSession.
        /// </summary>
        private double listenAccum;

        public PlayerEngine(Dispatcher ui)
        {
            this.ui = ui;
        }

        // ---------- pools & queues ----------

        private List<Station> PoolFor(Mood mood)
        {
            // Recomputed on every draw, so stations that left repo.Active or were marked failed
            // drop out of the next choice.
            List<Station> pool = new List<Station>();
            foreach (Station s in repo.Active)
                if (s.Moods.Contains(mood) && !sessionFailed.Contains(s.Id))
                    pool.Add(s);
            return pool;
        }

        private Station DrawNext(Mood mood, Station avoid)
        {
            List<Station> pool = PoolFor(mood);
            if (pool.Count == 0) return null;
            List<Station> queue;
            queues.TryGetValue(mood, out queue);
            // Station defines no Equals, so Contains compares references; queued entries no longer
            // in the pool are dropped.
            if (queue != null) queue = queue.FindAll(new Predicate<Station>(pool.Contains));
            if (queue == null || queue.Count == 0)
            {
                queue = new List<Station>(pool);
                Shuffle(queue);
                // Only a freshly rebuilt queue is checked: with pool A, B, C, A playing and a
                // shuffle of A, C, B, the swap gives B, C, A, so B is next and A comes last.
                if (avoid != null && queue.Count > 1 && ReferenceEquals(queue[0], avoid))
                {
                    Station tmp = queue[0];
                    queue[0] = queue[queue.Count - 1];
                    queue[queue.Count - 1] = tmp;
                }
            }
            Station pick = queue[0];
            queue.RemoveAt(0);
            // Stores the shortened queue so the next draw continues from it.
            queues[mood] = queue;
            return pick;
        }

        private static void Shuffle(List<Station> list)
        {
            Random rnd = new Random();
            // Fisher–Yates: each position from the end swaps with a random index at or below it.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rnd.Next(i + 1);
                Station tmp = list[i]; list[i] = list[j]; list[j] = tmp;
            }
        }

        // ---------- public API ----------

        public void PlayRandomMood()
        {
            Mood[] all = MoodInfo.All;
            Mood pick = all[new Random().Next(all.Length)];
            PlayMood(pick);
            // 命中「暂无电台」时保留该提示，否则用随机提示（一次性展示后清空）
            if (!string.IsNullOrEmpty(StatusText) && StatusText.Contains("暂时没有")) return;
            string hint = "随心情播放 · " + MoodInfo.DisplayName(pick);
            StatusText = hint;
            FireChanged();
            // One-shot timer: after 4 s it clears the hint only if nothing has replaced StatusText
            // in the meantime.
            DispatcherTimer clear = new DispatcherTimer();
            clear.Interval = TimeSpan.FromSeconds(4);
            clear.Tick += delegate { clear.Stop(); if (StatusText == hint) { StatusText = ""; FireChanged(); } };
            clear.Start();
        }

        public void PlayMood(Mood mood)
        {
            StatusText = "";
            // The session is closed before CurrentMood changes so its minutes are logged under the
            // mood they were spent on; reselecting the same mood keeps it open.
            if (CurrentMood.HasValue && CurrentMood.Value != mood) CloseSession();
            Stats.Shared.Track("mood_selected", MoodInfo.Key(mood), null, null, null, null);
            CurrentMood = mood;
            userPaused = false;
            // Passing the current station as the one to avoid keeps a reshuffle from restarting
            // it.
            Station pick = DrawNext(mood, CurrentStation);
            if (pick == null) { StatusText = "这个状态暂时没有可用电台"; FireChanged(); return; }
            PlayStation(pick);
        }

        /// <summary>同一状态下换一个电台。</summary>
        public void ShuffleStation()
        {
            if (!CurrentMood.HasValue) return;
            StatusText = "";
            // Logged before the draw, so the event names the station being left.
            Stats.Shared.Track("station_skip", MoodInfo.Key(CurrentMood.Value), CurrentStation != null ? CurrentStation.Id : null, null, null, null);
            Station pick = DrawNext(CurrentMood.Value, CurrentStation);
            if (pick == null) { StatusText = "这个状态暂时没有可用电台"; FireChanged(); return; }
            PlayStation(pick);
        }

        /// <summary>
        /// Central start path; isReconnect retries the same station after a stall, and
        /// isReplacement is a failover inside the current round.
        /// </summary>
        private void PlayStation(Station st, bool isReconnect = false, bool isReplacement = false)
        {
            // The new gen invalidates any open still running for the previous station, its pending
            // failure callback and its fade-in.
            gen++;
            int g = gen;
            CancelFadeIn();
            StartIcy(st);

            WaveOutEvent oldOut = output;
            MediaFoundationReader oldRead = reader;
            output = null;
            reader = null;
            // The old output is detached before ramping so CheckHealth and the fades no longer see
            // it; the ramp then disposes it.
            if (oldOut != null) RampOut(oldOut, oldRead, 0.2);

            requestStart = DateTime.Now;
            // A reconnect keeps the current round and everPlayed, so the stall timeline in
            // CheckHealth continues; a replacement keeps the round; a fresh station gets a new 25 s
            // round.
            if (isReconnect)
            {
                reconnectTried++;
            }
            else
            {
                if (!isReplacement) StartRound();
                everPlayed = false;
            }

            CurrentStation = st;
            CurrentPhase = Phase.Connecting;
            SongText = null;
            userPaused = false;
            // A new reader starts at position 0, so progress is measured from here.
            lastPos = 0;
            FireChanged();

            string url = st.Url;
            // Creating MediaFoundationReader blocks on the network, so opening runs on the thread
            // pool; only locals are touched there and every outcome is posted back to the
            // dispatcher.
            Task.Run(delegate
            {
                MediaFoundationReader newReader = null;
                // The failure is handled only if no newer PlayStation, pause or stop has happened
                // in the meantime.
                try { newReader = new MediaFoundationReader(url); }
                catch { ui.BeginInvoke(new Action(delegate { if (gen == g) HandleFailure(st); })); return; }
                if (gen != g) { try { newReader.Dispose(); } catch { } return; }

                WaveOutEvent newOut = null;
                try
                {
                    newOut = new WaveOutEvent();
                    newOut.Init(newReader);
                    // Starts silent; StartFadeIn raises the volume once CheckHealth sees audio.
                    newOut.Volume = 0f;
                    newOut.Play();
                }
                catch
                {
                    try { if (newReader != null) newReader.Dispose(); } catch { }
                    try { if (newOut != null) newOut.Dispose(); } catch { }
                    ui.BeginInvoke(new Action(delegate { if (gen == g) HandleFailure(st); }));
                    return;
                }

                ui.BeginInvoke(new Action(delegate
                {
                    // A newer gen means playback moved on while this was opening; the device is
                    // stopped and released here instead of being installed.
                    if (gen != g)
                    {
                        try { newOut.Stop(); } catch { }
                        try { newOut.Dispose(); } catch { }
                        try { newReader.Dispose(); } catch { }
                        return;
                    }
                    reader = newReader;
                    output = newOut;
                    lastPos = 0;
                }));
            });

            // Starts the 1 s health timer on the first play; later calls do nothing.
            EnsureBeat();
        }

        private void StartIcy(Station st)
        {
            icyGen++;
            int g = icyGen;
            // A second connection to the same URL reads titles; the callback runs on the reader's
            // thread, so it posts to the dispatcher.
            icy.Start(st.Url, delegate(string title)
            {
                ui.BeginInvoke(new Action(delegate
                {
                    // Drops a title from a reader started for an earlier station.
                    if (g != icyGen) return;
                    if (string.IsNullOrEmpty(title)) return;
                    SongText = title;
                    FireChanged();
                }));
            });
        }

        /// <summary>
        /// The first advance in position sets Phase to Playing (after a stall reconnect CheckHealth
        /// does); it also clears round and stall state.
        /// </summary>
        private void OnFirstAudio(Station st)
        {
            if (everPlayed) return;
            everPlayed = true;
            stallDeadline = null;
            reconnectTried = 0;
            // Clearing the round here means a later failure of this station starts a new round
            // instead of counting against the one that found it.
            roundStations.Clear();
            roundDeadline = null;
            CurrentPhase = Phase.Playing;
            StartFadeIn();
            BeginListen();
            // The latency is measured from the last PlayStation call, so time spent on earlier
            // failed stations in the round is not included.
            Stats.Shared.Track("station_start", CurrentMood.HasValue ? MoodInfo.Key(CurrentMood.Value) : null, st.Id, true, MsSinceRequest(), null);
            FireChanged();
        }

        private void BeginListen()
        {
            // An existing start time is kept, so reconnects and replacements do not restart the
            // count.
            if (!listenStart.HasValue) listenStart = DateTime.Now;
        }

        private void EndListen()
        {
            if (listenStart.HasValue)
            {
                // Adds the elapsed seconds and clears the start, so a second EndListen adds
                // nothing.
                listenAccum += (DateTime.Now - listenStart.Value).TotalSeconds;
                listenStart = null;
            }
        }

        /// <summary>Close the listen session: log cumulative playing minutes.</summary>
        private void CloseSession()
        {
            EndListen();
            // Example: 90 s of listening gives 1.5 minutes; under 30 s nothing is logged, but the
            // accumulator is still reset.
            double minutes = listenAccum / 60.0;
            listenAccum = 0;
            if (minutes >= 0.5)
                Stats.Shared.Track("session_duration", CurrentMood.HasValue ? MoodInfo.Key(CurrentMood.Value) : null, null, null, null, minutes);
        }

        private int MsSinceRequest()
        {
            if (!requestStart.HasValue) return 0;
            // Capped at 3,600,000 ms, one hour.
            return Math.Min((int)(DateTime.Now - requestStart.Value).TotalMilliseconds, 3600000);
        }

        public void Toggle()
        {
            // Pausing also covers Connecting: bumping gen discards an open still in flight, and
            // the title reader is stopped.
            if (CurrentPhase == Phase.Playing || CurrentPhase == Phase.Connecting)
            {
                userPaused = true;
                gen++;
                StatusText = "";
                EndListen();
                CancelFadeIn();
                icy.Stop();
                WaveOutEvent o = output;
                MediaFoundationReader rdr = reader;
                output = null;
                reader = null;
                if (o != null) RampOut(o, rdr, 0.15);
                CurrentPhase = Phase.Paused;
                FireChanged();
            }
            else if (CurrentPhase == Phase.Paused && CurrentStation != null)
            {
                userPaused = false;
                StatusText = "";
                // Resume reconnects to the same station as a fresh start with a new round, because
                // the old output was released on pause.
                PlayStation(CurrentStation);
            }
            else if (CurrentMood.HasValue)
            {
                // After GiveUp CurrentMood is kept, so this retries that mood; after the sleep
                // timer ends the mood is null and a random one is chosen.
                PlayMood(CurrentMood.Value);
            }
            else
            {
                PlayRandomMood();
            }
        }

        private void StartRound()
        {
            roundStations.Clear();
            // Failovers inside the 25 s window continue; once it ends, AttemptNext or CheckHealth
            // gives up.
            roundDeadline = DateTime.Now.AddSeconds(25);
        }

        private void HandleFailure(Station st)
        {
            // Ignores a failure for a station that is no longer current.
            if (gen <= 0 || !ReferenceEquals(CurrentStation, st)) return;
            // Marking it failed removes it from PoolFor, so AttemptNext cannot draw it again.
            sessionFailed.Add(st.Id);
            Stats.Shared.Track("station_failed", CurrentMood.HasValue ? MoodInfo.Key(CurrentMood.Value) : null, st.Id, false, null, null);
            AttemptNext();
        }

        private void AttemptNext()
        {
            if (!CurrentMood.HasValue) return;
            StatusText = "";
            // Example: a station and three replacements fail within 25 s; the fourth failure finds
            // three ids in roundStations and gives up. If the deadline passes first, it gives up
            // sooner.
            if (roundDeadline.HasValue && DateTime.Now >= roundDeadline.Value) { GiveUp(); return; }
            if (roundStations.Count >= 3) { GiveUp(); return; }
            // No station to avoid: the failed one is already out of the pool.
            Station pick = DrawNext(CurrentMood.Value, null);
            if (pick == null) { GiveUp(); return; }
            roundStations.Add(pick.Id);
            PlayStation(pick, false, true);
        }

        private void GiveUp()
        {
            // CurrentMood is kept, so Toggle can retry the same mood.
            CurrentPhase = Phase.Idle;
            CurrentStation = null;
            everPlayed = false;
            EndListen();
            StatusText = "暂时无法播放，请稍后重试";
            icy.Stop();
            // An output that opened without audio, or an open still pending, is released too.
            StopEverything();
            FireChanged();
        }

        // ---------- 1s health timer ----------

        private void EnsureBeat()
        {
            if (beat != null) return;
            // Background priority keeps the check behind input and rendering work on the
            // dispatcher.
            beat = new DispatcherTimer(DispatcherPriority.Background);
            beat.Interval = TimeSpan.FromSeconds(1);
            beat.Tick += delegate { CheckHealth(); };
            beat.Start();
        }

        private void CheckHealth()
        {
            if (userPaused) return;
            Station st = CurrentStation;
            if (st == null) return;
            WaveOutEvent o = output;
            MediaFoundationReader r = reader;

            // The open itself is still pending after 15 s, so the station is marked failed and a
            // failover follows.
            if (CurrentPhase == Phase.Connecting && o == null && requestStart.HasValue &&
                (DateTime.Now - requestStart.Value).TotalSeconds >= 15.0)
            {
                sessionFailed.Add(st.Id);
                AttemptNext();
                return;
            }

            // Nothing to measure until the open posts its output and reader; during a reconnect
            // the stall clock keeps running meanwhile.
            if (o == null || r == null) return;

            long pos = 0;
            // A reader that throws on Position counts as no progress.
            try { pos = r.Position; } catch { }

            // Any advance counts as audio; on a reconnect everPlayed is already true, so only
            // Phase and the fade are restored.
            if (pos > lastPos)
            {
                lastPos = pos;
                stallDeadline = null;
                if (!everPlayed) OnFirstAudio(st);
                else if (CurrentPhase == Phase.Connecting) { CurrentPhase = Phase.Playing; StartFadeIn(); FireChanged(); }
                return;
            }

            if (!everPlayed)
            {
                // Before first audio, an ended round gives up; otherwise 8 s of open output with
                // no progress fails over.
                if (roundDeadline.HasValue && DateTime.Now >= roundDeadline.Value) { GiveUp(); return; }
                if (requestStart.HasValue)
                {
                    if ((DateTime.Now - requestStart.Value).TotalSeconds >= 8.0)
                    {
                        sessionFailed.Add(st.Id);
                        AttemptNext();
                    }
                }
                return;
            }

            // Example: the first stalled tick sets a 10 s deadline; near 1 s elapsed the first
            // reconnect runs, near 3 s the second, and at 10 s the station is marked failed and a
            // failover begins.
            if (!stallDeadline.HasValue) { stallDeadline = DateTime.Now.AddSeconds(10); reconnectTried = 0; }
            // Seconds since the stall began, derived from the deadline: 4 s left gives 6.
            double elapsed = 10.0 - (stallDeadline.Value - DateTime.Now).TotalSeconds;

            if (reconnectTried == 0 && elapsed >= 1) { PlayStation(st, true); return; }
            if (reconnectTried == 1 && elapsed >= 3) { PlayStation(st, true); return; }
            if (DateTime.Now >= stallDeadline.Value)
            {
                sessionFailed.Add(st.Id);
                stallDeadline = null;
                // roundDeadline was cleared at first audio, so a fresh round is started for
                // AttemptNext's limits to apply.
                StartRound();
                AttemptNext();
            }
        }

        // ---------- fades ----------

        private void CancelFadeIn()
        {
            if (fadeInTimer != null) { fadeInTimer.Stop(); fadeInTimer = null; }
        }

        private void StartFadeIn()
        {
            // Raises volume linearly over 0.3 s in 33 ms steps; at 0.15 s frac is 0.5 and the
            // volume 0.4. Taking the minimum with SleepFactor keeps the fade under a sleep-lowered
            // level.
            CancelFadeIn();
            int g = gen;
            WaveOutEvent o = output;
            if (o == null) return;
            DateTime start = DateTime.Now;
            DispatcherTimer dt = new DispatcherTimer(DispatcherPriority.Background);
            fadeInTimer = dt;
            dt.Interval = TimeSpan.FromMilliseconds(33);
            dt.Tick += delegate
            {
                // Stops once a new station, pause or stop has moved gen, or the output was
                // replaced.
                if (gen != g || output != o) { dt.Stop(); return; }
                double frac = (DateTime.Now - start).TotalSeconds / 0.3;
                float fa = SleepFactor();
                try
                {
                    if (frac >= 1.0) { o.Volume = BaseGain * fa; dt.Stop(); fadeInTimer = null; }
                    else o.Volume = BaseGain * (float)Math.Min(frac, fa);
                }
                catch { dt.Stop(); }
            };
            dt.Start();
        }

        private void RampOut(WaveOutEvent oldOut, MediaFoundationReader oldRead, double duration)
        {
            // Fades from the output's current volume to zero over duration seconds, then stops and
            // disposes output and reader; if the volume cannot be read, both are disposed at once.
            float startVol = 0f;
            try { startVol = oldOut.Volume; }
            catch { try { oldOut.Dispose(); } catch { } try { if (oldRead != null) oldRead.Dispose(); } catch { } return; }
            DateTime start = DateTime.Now;
            DispatcherTimer dt = new DispatcherTimer(DispatcherPriority.Background);
            dt.Interval = TimeSpan.FromMilliseconds(33);
            dt.Tick += delegate
            {
                double frac = (DateTime.Now - start).TotalSeconds / duration;
                if (frac >= 1.0)
                {
                    dt.Stop();
                    lock (fadeOutTimers) { fadeOutTimers.Remove(dt); }
                    try { oldOut.Stop(); } catch { }
                    try { oldOut.Dispose(); } catch { }
                    try { if (oldRead != null) oldRead.Dispose(); } catch { }
                }
                else
                {
                    try { oldOut.Volume = startVol * (float)(1.0 - frac); }
                    // A failing output ends the fade at the next tick, which stops and disposes it.
                    catch { start = DateTime.MinValue; }
                }
            };
            lock (fadeOutTimers)
            {
                fadeOutTimers.Add(dt);
                // At most eight fade-outs run together; a ninth stops the oldest timer and removes
                // it from the list.
                if (fadeOutTimers.Count > 8)
                {
                    DispatcherTimer oldest = fadeOutTimers[0];
                    fadeOutTimers.RemoveAt(0);
                    try { oldest.Stop(); } catch { }
                }
            }
            dt.Start();
        }

        /// <summary>
        /// Running fade-out timers, oldest first.
        /// </summary>
        private readonly List<DispatcherTimer> fadeOutTimers = new List<DispatcherTimer>();

        // ---------- sleep ----------

        public void SetSleep(int minutes)
        {
            // A new call replaces any earlier deadline.
            if (minutes > 0) sleepDeadline = DateTime.Now.AddMinutes(minutes);
            else
            {
                sleepDeadline = null;
                lastSleepText = null;
                SleepRemainText = null;
                // 取消倒计时时立即恢复音量（否则音量已被压低要等下一次回调）
                WaveOutEvent o = output;
                if (o != null)
                {
                    // SleepFactor is 1 now that the deadline is null, so this restores full
                    // BaseGain at once.
                    try { o.Volume = BaseGain * SleepFactor(); } catch { }
                }
            }
            // Started even when cancelling; the next tick finds no deadline and stops the timer.
            EnsureSleepTick();
            RefreshSleepText(true);
            FireChanged();
        }

        private void EnsureSleepTick()
        {
            if (sleepTick != null) return;
            sleepTick = new DispatcherTimer(DispatcherPriority.Background);
            sleepTick.Interval = TimeSpan.FromMilliseconds(250);
            sleepTick.Tick += delegate { TickSleep(); };
            sleepTick.Start();
        }

        private void TickSleep()
        {
            if (!sleepDeadline.HasValue)
            {
                if (sleepTick != null) { sleepTick.Stop(); sleepTick = null; }
                SleepRemainText = null;
                return;
            }
            double remaining = (sleepDeadline.Value - DateTime.Now).TotalSeconds;
            // Deadline reached: playback stops, the session is logged and the mood cleared, so a
            // later Toggle picks a random mood.
            if (remaining <= 0)
            {
                StopEverything();
                icy.Stop();
                CloseSession();
                CurrentMood = null;
                CurrentStation = null;
                CurrentPhase = Phase.Idle;
                sleepDeadline = null;
                lastSleepText = null;
                SleepRemainText = null;
                if (sleepTick != null) { sleepTick.Stop(); sleepTick = null; }
                StatusText = "";
                FireChanged();
                return;
            }
            WaveOutEvent o = output;
            // In the last 20 s the volume falls linearly: 10 s left gives 0.8 × 0.5 = 0.4. This
            // only happens while Playing.
            if (remaining <= 20 && o != null && CurrentPhase == Phase.Playing)
            {
                try { o.Volume = BaseGain * (float)Math.Max(0, remaining) / 20f; } catch { }
            }
            if (RefreshSleepText()) FireChanged();
        }

        private bool RefreshSleepText() { return RefreshSleepText(false); }

        private bool RefreshSleepText(bool force)
        {
            if (!sleepDeadline.HasValue) return false;
            double remaining = (sleepDeadline.Value - DateTime.Now).TotalSeconds;
            // Minutes round up: 61 s shows 2 and 120 s shows 2; below 60 s a fixed under-a-minute
            // text is used.
            string t = remaining < 60 ? "不足 1 分钟" : ("还剩 " + (int)Math.Ceiling(remaining / 60.0) + " 分钟");
            // Returns false when the text is unchanged, so TickSleep fires StateChanged only when
            // the shown text changes, not every 250 ms.
            if (!force && t == lastSleepText) return false;
            lastSleepText = t;
            SleepRemainText = t;
            return true;
        }

        private float SleepFactor()
        {
            if (!sleepDeadline.HasValue) return 1f;
            double remaining = (sleepDeadline.Value - DateTime.Now).TotalSeconds;
            if (remaining >= 20) return 1f;
            // Scales linearly over the last 20 s: 5 s left gives 0.25, and past the deadline it is
            // 0.
            return (float)Math.Max(0, remaining) / 20f;
        }

        /// <summary>
        /// Immediate stop without fade, for sleep end, give-up and shutdown.
        /// </summary>
        private void StopEverything()
        {
            // Bumping gen drops any open or fade tied to the old station; Phase, station and the
            // title reader are left to the caller.
            gen++;
            CancelFadeIn();
            WaveOutEvent o = output;
            MediaFoundationReader r = reader;
            output = null;
            reader = null;
            if (o != null)
            {
                try { o.Stop(); } catch { }
                try { o.Dispose(); } catch { }
            }
            if (r != null)
            {
                try { r.Dispose(); } catch { }
            }
        }

        public void Shutdown()
        {
            // Stats is flushed last, after CloseSession may have tracked a final session_duration
            // event.
            CloseSession();
            icy.Stop();
            StopEverything();
            if (beat != null) { beat.Stop(); beat = null; }
            if (sleepTick != null) { sleepTick.Stop(); sleepTick = null; }
            Stats.Shared.Flush();
        }

        public void Dispose() { Shutdown(); }

        private void FireChanged()
        {
            // Copied to a local so an unsubscribe between the check and the call cannot null it.
            Action cb = StateChanged;
            if (cb != null) cb();
        }
    }
}
