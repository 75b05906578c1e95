/*
 * Stand-in for the frame-grabber board's signal lines, triggers, pulse generators and serial port
 * (part of the simulated board). A line is named by its signal type and number; it can be driven
 * and read, routed to another line, watched by signal waits and used as a trigger or pulse source.
 * Status lines are set by the board itself as frames and acquisitions complete. The serial port
 * echoes back what is written to it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ImaqSimulation
{
    public static partial class SimulatedDriver
    {
        /// <summary>
        /// Signal lines, triggers, pulses and the serial port are kept only as per-session
        /// dictionaries and lists changed under the shared Sync lock, so nothing reaches board
        /// hardware. Pulses are timed by Thread.Sleep on thread-pool threads, which counts whole
        /// milliseconds, so delays and widths given in 20 ns ticks are far coarser here than
        /// hardware timing.
        /// </summary>
        public const int SignalStatus = 4;
        public const int StatusAcquisitionDone = 1, StatusFrameDone = 2;
        public const int StateRising = 0, StateFalling = 1, StateHigh = 2, StateLow = 3;
        public const int ActionNone = 0, ActionLine = 2;
        public const int DriveDisabled = 0, DriveLow = 1, DriveHigh = 2;
        public const int TimebaseTicks = 0, TimebaseSeconds = 1;
        public const int PulseSingle = 0, PulseSingleRearm = 1, PulseTrain = 2;
        private const double TickSeconds = 20e-9;

        private sealed class Trigger
        {
            public bool ActiveHigh;
            public int Action, Timeout, SkipCount;
        }

        private sealed class Waiter
        {
            public long Line;
            public int Type, Identifier, State;
            public SimulatedCallback Callback;
            public IntPtr Data;
            public bool Removed;
        }

        private sealed class Pulse
        {
            public int Timebase, Delay, Width, Mode;
            public long Source, Destination;
            public bool SourceActiveHigh, DestinationActiveHigh, Running;
            public Session Owner;
        }

        private sealed partial class Session
        {
            public Dictionary<long, bool> Lines = new Dictionary<long, bool>();
            public Dictionary<long, int> Edges = new Dictionary<long, int>();
            public Dictionary<long, Trigger> Triggers = new Dictionary<long, Trigger>();
            public Dictionary<long, long> Routes = new Dictionary<long, long>();
            public List<Waiter> Waiters = new List<Waiter>();
            public List<byte> Serial = new List<byte>();
        }

        private static long LineKey(int type, int identifier)
        {
            return ((long)type << 32) | (uint)identifier;
        }

        private static bool Level(Session s, long line)
        {
            bool level;
            return s.Lines.TryGetValue(line, out level) && level;
        }

        private static void SetStatusLine(Session s, int status, bool level)
        {
            SetLine(s, LineKey(SignalStatus, status), level);
        }

        // Changes a line's level, follows its route, and wakes the waits and pulses that watch it.
        private static void SetLine(Session s, long line, bool level)
        {
            if (Level(s, line) == level)
                return;
            s.Lines[line] = level;
            int edges;
            s.Edges.TryGetValue(line, out edges);
            s.Edges[line] = edges + 1;
            Monitor.PulseAll(Sync);
            foreach (Waiter w in s.Waiters.ToArray())
                if (w.Line == line && (w.State == StateRising || w.State == StateHigh) == level)
                    ThreadPool.QueueUserWorkItem(delegate { Notify(s, w); });
            foreach (object o in Handles.Values)
            {
                Pulse p = o as Pulse;
                if (p != null && p.Owner == s && p.Running && p.Source == line && level == p.SourceActiveHigh)
                {
                    p.Running = p.Mode != PulseSingle;
                    ThreadPool.QueueUserWorkItem(delegate { Generate(s, p); });
                }
            }
            long destination;
            if (s.Routes.TryGetValue(line, out destination))
                SetLine(s, destination, level);
        }

        private static void Notify(Session s, Waiter w)
        {
            lock (w)
            {
                if (w.Removed || w.Callback(s.Id, Success, w.Type, w.Identifier, w.Data) != 0)
                    return;
                w.Removed = true;
                lock (Sync)
                    s.Waiters.Remove(w);
            }
        }

        private static void Generate(Session s, Pulse p)
        {
            double unit = p.Timebase == TimebaseTicks ? TickSeconds : 1.0;
            do
            {
                Thread.Sleep(TimeSpan.FromSeconds(p.Delay * unit));
                lock (Sync)
                    SetLine(s, p.Destination, p.DestinationActiveHigh);
                Thread.Sleep(TimeSpan.FromSeconds(p.Width * unit));
                lock (Sync)
                    SetLine(s, p.Destination, !p.DestinationActiveHigh);
            }
            while (p.Mode == PulseTrain && p.Running && Handles.ContainsValue(p));
        }

        // How often the line has become active: lines start low and every change is counted in Edges.
        private static int Activations(Session s, long line, bool activeHigh)
        {
            int edges;
            s.Edges.TryGetValue(line, out edges);
            return activeHigh ? (edges + 1) / 2 : edges / 2;
        }

        // Every trigger whose action is not None holds the next frame until its line is active; a Line
        // trigger lets its skip count of activations go by first, an active line counting as the first.
        private static int WaitTriggers(Session s)
        {
            foreach (KeyValuePair<long, Trigger> pair in s.Triggers)
            {
                Trigger t = pair.Value;
                if (t.Action == ActionNone)
                    continue;
                int timeout = t.Action == ActionLine ? Int(s, FrameWait) : t.Timeout;
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                int skip = t.Action == ActionLine ? t.SkipCount : 0;
                int seen = Activations(s, pair.Key, t.ActiveHigh) - (Level(s, pair.Key) == t.ActiveHigh ? 1 : 0);
                while (Level(s, pair.Key) != t.ActiveHigh || Activations(s, pair.Key, t.ActiveHigh) - seen <= skip)
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return Timeout;
                    Monitor.Wait(Sync, left);
                }
            }
            return Success;
        }

        private static int WithSession(uint sessionId, Func<Session, int> action)
        {
            lock (Sync)
            {
                Session s;
                return Find(sessionId, out s) ? action(s) : InvalidHandle;
            }
        }

        public static int ConfigureTrigger(uint sessionId, int type, int identifier, bool activeHigh, int timeout, int action, int skipCount)
        {
            return WithSession(sessionId, s =>
            {
                s.Triggers[LineKey(type, identifier)] = new Trigger { ActiveHigh = activeHigh, Timeout = timeout, Action = action, SkipCount = skipCount };
                return Success;
            });
        }

        public static int UnconfigureTrigger(uint sessionId, int type, int identifier)
        {
            return WithSession(sessionId, s => s.Triggers.Remove(LineKey(type, identifier)) ? Success : InvalidParameter);
        }

        public static int ClearTriggers(uint sessionId)
        {
            return WithSession(sessionId, s =>
            {
                s.Triggers.Clear();
                s.Routes.Clear();
                foreach (long line in new List<long>(s.Lines.Keys))
                    if ((line >> 32) != SignalStatus)
                        SetLine(s, line, false);
                return Success;
            });
        }

        public static int DriveLine(uint sessionId, int type, int identifier, int source)
        {
            if (type == SignalStatus)
                return InvalidParameter;
            return WithSession(sessionId, s =>
            {
                SetLine(s, LineKey(type, identifier), source == DriveHigh);
                return Success;
            });
        }

        public static int ReadLine(uint sessionId, int type, int identifier, out bool level)
        {
            bool read = false;
            int status = WithSession(sessionId, s =>
            {
                read = Level(s, LineKey(type, identifier));
                return Success;
            });
            level = read;
            return status;
        }

        public static int RouteLine(uint sessionId, int sourceType, int sourceIdentifier, int destinationType, int destinationIdentifier)
        {
            long source = LineKey(sourceType, sourceIdentifier), destination = LineKey(destinationType, destinationIdentifier);
            if (source == destination || destinationType == SignalStatus)
                return InvalidParameter;
            return WithSession(sessionId, s =>
            {
                s.Routes[source] = destination;
                SetLine(s, destination, Level(s, source));
                return Success;
            });
        }

        public static int WaitForSignal(uint sessionId, int type, int identifier, int state, int timeout)
        {
            return WithSession(sessionId, s =>
            {
                long line = LineKey(type, identifier);
                int edges;
                s.Edges.TryGetValue(line, out edges);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                while (true)
                {
                    int now;
                    s.Edges.TryGetValue(line, out now);
                    bool level = Level(s, line);
                    bool edge = now != edges && (state == StateRising) == level;
                    if ((state == StateHigh && level) || (state == StateLow && !level) || (state < StateHigh && edge))
                        return Success;
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return Timeout;
                    Monitor.Wait(Sync, left);
                }
            });
        }

        // Calls back on a worker thread each time the line enters the state (High and Low count as
        // their edges), until the callback returns 0.
        public static int WaitForSignalAsync(uint sessionId, int type, int identifier, int state, SimulatedCallback callback, IntPtr data)
        {
            return WithSession(sessionId, s =>
            {
                s.Waiters.Add(new Waiter { Line = LineKey(type, identifier), Type = type, Identifier = identifier, State = state, Callback = callback, Data = data });
                return Success;
            });
        }

        public static int ResetEncoder(uint sessionId)
        {
            return WithSession(sessionId, s =>
            {
                s.Attributes[EncoderPosition].Value = 0UL;
                return Success;
            });
        }

        // Picks the finest timebase in which both times fit as counts.
        public static void RatePulse(double delayTime, double widthTime, out int delay, out int width, out int timebase)
        {
            double ticks = Math.Max(delayTime, widthTime) / TickSeconds;
            timebase = ticks <= int.MaxValue ? TimebaseTicks : TimebaseSeconds;
            double unit = timebase == TimebaseTicks ? TickSeconds : 1.0;
            delay = (int)Math.Round(delayTime / unit);
            width = Math.Max(1, (int)Math.Round(widthTime / unit));
        }

        public static uint CreatePulse(int timebase, int delay, int width, int sourceType, int sourceIdentifier, bool sourceActiveHigh,
            int destinationType, int destinationIdentifier, bool destinationActiveHigh, int mode)
        {
            return Add(new Pulse
            {
                Timebase = timebase, Delay = delay, Width = width, Mode = mode,
                Source = LineKey(sourceType, sourceIdentifier), SourceActiveHigh = sourceActiveHigh,
                Destination = LineKey(destinationType, destinationIdentifier), DestinationActiveHigh = destinationActiveHigh
            });
        }

        public static int StartPulse(uint pulseId, uint sessionId)
        {
            lock (Sync)
            {
                Pulse p;
                if (!Find(pulseId, out p))
                    return InvalidHandle;
                return WithSession(sessionId, s =>
                {
                    p.Owner = s;
                    p.Running = true;
                    SetLine(s, p.Destination, !p.DestinationActiveHigh);
                    return Success;
                });
            }
        }

        public static int StopPulse(uint pulseId)
        {
            lock (Sync)
            {
                Pulse p;
                if (!Find(pulseId, out p))
                    return InvalidHandle;
                p.Running = false;
                return Success;
            }
        }

        /// <summary>
        /// The timeout is ignored in this stub. The bytes are appended at once to the buffer that
        /// SerialRead drains, so what is written comes back as if echoed, whereas the driver sends
        /// them out to the camera within the timeout.
        /// </summary>
        public static int SerialWrite(uint sessionId, byte[] data, int timeout)
        {
            return WithSession(sessionId, s =>
            {
                s.Serial.AddRange(data);
                Monitor.PulseAll(Sync);
                return Success;
            });
        }

        // Returns up to maxBytes once any are there, or exactly that many when exact is set.
        public static int SerialRead(uint sessionId, int maxBytes, bool exact, int timeout, out byte[] data)
        {
            byte[] read = null;
            int status = WithSession(sessionId, s =>
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                while (s.Serial.Count < (exact ? maxBytes : 1))
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return Timeout;
                    Monitor.Wait(Sync, left);
                }
                int count = Math.Min(maxBytes, s.Serial.Count);
                read = s.Serial.GetRange(0, count).ToArray();
                s.Serial.RemoveRange(0, count);
                return Success;
            });
            data = read;
            return status;
        }

        public static int SerialFlush(uint sessionId)
        {
            return WithSession(sessionId, s =>
            {
                s.Serial.Clear();
                return Success;
            });
        }
    }
}
