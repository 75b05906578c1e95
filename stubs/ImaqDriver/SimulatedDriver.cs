/*
 * Stand-in for the frame-grabber driver and its board (a device): a plain simulated board that the
 * Internal layer calls in place of the vendor driver. It has two interfaces, img0 and img1, and
 * every call returns a status code (0 for success, negative for an error). Each session keeps its
 * own attributes with defaults of a 640x480 sensor and 8-bit pixels; every acquired frame is
 * computed from a frame counter and the pixel position, so successive frames differ. Buffer lists
 * are filled in the order their Next, Loop and Stop commands give.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace ImaqSimulation
{
    /// <summary>
    /// Interfaces, sessions and buffer lists share one handle table numbered from a single counter,
    /// and Find returns an entry only when it is of the requested kind, so a list id passed as a
    /// session id gives InvalidHandle. Most calls take the Sync lock, and Reset restores a
    /// session's attributes, lookup tables, camera attributes and acquisition flags. A list
    /// acquisition runs ConfigureList, then Start or Acquire, with FillNext writing one slot per
    /// frame and Finish ending a pass. Extract and Copy find a buffer by its cumulative number
    /// through Resolve, which fills further slots on a running list when that number has not been
    /// reached yet.
    /// </summary>
    public delegate uint SimulatedCallback(uint sessionId, int error, int signalType, int signalIdentifier, IntPtr data);

    public sealed class SimulatedAttribute
    {
        public string Name;
        public string DisplayName;
        public int Type;
        public int SessionType;
        public double CaseSensitivity;
        public bool Readable;
        public bool Writable;
        public int ModeCommands;
        public bool Private;
        internal object Value;
    }

    public static partial class SimulatedDriver
    {
        // Status codes
        public const int Success = 0, Timeout = -1, InterfaceNotFound = -2, InvalidHandle = -3,
            AttributeNotFound = -4, AttributeReadOnly = -5, InvalidParameter = -6, NotConfigured = -7,
            BufferOverwritten = -8;

        // Attribute types and keys
        public const int TypeUInt32 = 0, TypeBoolean = 1, TypeUInt64 = 2, TypeDouble = 3, TypeString = 4,
            TypeMaxLinesVector = 5, TypePGWaveformVector = 6;
        public const int RoiLeft = 1, RoiTop = 2, RoiWidth = 3, RoiHeight = 4, RowPixels = 5, BytesPerPixel = 6,
            ImageType = 7, FrameWait = 8, EncoderPosition = 9, FrameRate = 10, CameraName = 11,
            PulseWaveform = 12, LineCounts = 13, LimitBufferSize = 14, TestPattern = 0x10001;

        // Buffer list items, commands and special buffer numbers
        public const int ItemActualHeight = 0, ItemChannel = 1, ItemSize = 2, ItemSkipCount = 3, ItemCommand = 4, ItemAddress = 5;
        public const int CommandNext = 0, CommandLoop = 1, CommandStop = 2;
        public const uint LastBuffer = 0xFFFFFFFE, NoBuffer = 0xFFFFFFFF;
        public const int OverwriteGetOldest = 0, OverwriteFail = 1, OverwriteGetNewest = 2;

        public const int SensorWidth = 640, SensorHeight = 480;

        private static readonly string[] InterfaceNameList = { "img0", "img1" };
        private static readonly object Sync = new object();
        private static readonly Dictionary<uint, object> Handles = new Dictionary<uint, object>();
        private static uint _nextHandle = 1;

        private sealed class Interface
        {
            public string Name;
        }

        private sealed class Slot
        {
            public long Address;
            public int Size, Channel, SkipCount, Command, ActualHeight;
            public long Number = -1;
        }

        private sealed class BufferList
        {
            public Slot[] Slots;
            public bool Locked;
        }

        private sealed partial class Session
        {
            public uint Id;
            public Interface Owner;
            public Dictionary<int, SimulatedAttribute> Attributes;
            public Dictionary<string, object> CameraAttributes;
            public int[][] Luts = new int[2][];
            public long Frames;
            public bool Grabbing, Running;
            public long LastGrab = -1;
            public BufferList List;
            public int NextSlot;
            public long ListFrames, Extracted = -1;
        }

        public static string[] InterfaceNames()
        {
            return (string[])InterfaceNameList.Clone();
        }

        public static int InterfaceOpen(string name, out uint id)
        {
            id = 0;
            if (Array.IndexOf(InterfaceNameList, name) < 0)
                return InterfaceNotFound;
            id = Add(new Interface { Name = name });
            return Success;
        }

        public static int InterfaceReset(uint interfaceId)
        {
            lock (Sync)
            {
                Interface owner;
                if (!Find(interfaceId, out owner))
                    return InvalidHandle;
                foreach (object o in Handles.Values)
                {
                    Session s = o as Session;
                    if (s != null && s.Owner == owner)
                        Reset(s);
                }
                return Success;
            }
        }

        public static int SessionOpen(uint interfaceId, out uint id)
        {
            id = 0;
            Interface owner;
            lock (Sync)
            {
                if (!Find(interfaceId, out owner))
                    return InvalidHandle;
            }
            Session s = new Session { Owner = owner };
            Reset(s);
            id = s.Id = Add(s);
            return Success;
        }

        public static int Close(uint id)
        {
            lock (Sync)
            {
                Session s = Handles.ContainsKey(id) ? Handles[id] as Session : null;
                if (s != null)
                    s.Running = false;
                return Handles.Remove(id) ? Success : InvalidHandle;
            }
        }

        private static void Reset(Session s)
        {
            s.Running = s.Grabbing = false;
            s.List = null;
            s.Luts = new int[2][];
            s.Attributes = new Dictionary<int, SimulatedAttribute>();
            AddAttribute(s, RoiLeft, "RoiLeft", TypeUInt32, 0, true);
            AddAttribute(s, RoiTop, "RoiTop", TypeUInt32, 0, true);
            AddAttribute(s, RoiWidth, "RoiWidth", TypeUInt32, SensorWidth, true);
            AddAttribute(s, RoiHeight, "RoiHeight", TypeUInt32, SensorHeight, true);
            AddAttribute(s, RowPixels, "RowPixels", TypeUInt32, SensorWidth, false);
            AddAttribute(s, BytesPerPixel, "BytesPerPixel", TypeUInt32, 1, false);
            AddAttribute(s, ImageType, "ImageType", TypeUInt32, 0, true);
            AddAttribute(s, FrameWait, "FrameWait", TypeUInt32, 1000, true);
            AddAttribute(s, EncoderPosition, "EncoderPosition", TypeUInt64, 0UL, false);
            AddAttribute(s, FrameRate, "FrameRate", TypeDouble, 30.0, true);
            AddAttribute(s, CameraName, "CameraName", TypeString, "Simulated camera", true);
            AddAttribute(s, PulseWaveform, "PulseWaveform", TypePGWaveformVector, new uint[32], true);
            AddAttribute(s, LineCounts, "LineCounts", TypeMaxLinesVector, new uint[64], true);
            AddAttribute(s, LimitBufferSize, "LimitBufferSize", TypeBoolean, 0, true);
            AddAttribute(s, TestPattern, "TestPattern", TypeUInt32, 0, true).Private = true;
            s.CameraAttributes = new Dictionary<string, object>
            {
                { "Gain", 1.0 }, { "Exposure", 0.01 }, { "Model", "Simulated camera" }, { "PixelFormat", "Mono 8" }
            };
        }

        private static SimulatedAttribute AddAttribute(Session s, int key, string name, int type, object value, bool writable)
        {
            SimulatedAttribute a = new SimulatedAttribute
            {
                Name = name, DisplayName = name.Replace("Roi", "ROI "), Type = type, SessionType = key <= LimitBufferSize ? 2 : 1,
                CaseSensitivity = type == TypeString ? 1 : 0, Readable = true, Writable = writable,
                ModeCommands = key <= RoiHeight ? 1 : 0, Value = value
            };
            s.Attributes.Add(key, a);
            return a;
        }

        #region Attributes
        public static int AttributeKeys(uint sessionId, bool privateKeys, out int[] keys)
        {
            keys = null;
            lock (Sync)
            {
                Session s;
                if (!Find(sessionId, out s))
                    return InvalidHandle;
                List<int> list = new List<int>();
                foreach (KeyValuePair<int, SimulatedAttribute> pair in s.Attributes)
                    if (pair.Value.Private == privateKeys)
                        list.Add(pair.Key);
                keys = list.ToArray();
                return Success;
            }
        }

        public static int QueryAttribute(uint sessionId, int key, out SimulatedAttribute attribute)
        {
            attribute = null;
            lock (Sync)
            {
                Session s;
                if (!Find(sessionId, out s))
                    return InvalidHandle;
                return s.Attributes.TryGetValue(key, out attribute) ? Success : AttributeNotFound;
            }
        }

        public static int GetAttribute(uint sessionId, int key, out object value)
        {
            value = null;
            SimulatedAttribute a;
            int status = QueryAttribute(sessionId, key, out a);
            if (status == Success)
            {
                uint[] vector = a.Value as uint[];
                value = vector != null ? vector.Clone() : a.Value;
            }
            return status;
        }

        public static int SetAttribute(uint sessionId, int key, object value)
        {
            return WithSession(sessionId, s =>
            {
                SimulatedAttribute a;
                if (!s.Attributes.TryGetValue(key, out a))
                    return AttributeNotFound;
                if (!a.Writable)
                    return AttributeReadOnly;
                if (value == null || value.GetType() != a.Value.GetType())
                    return InvalidParameter;
                if (key >= RoiLeft && key <= RoiHeight)
                {
                    int[] roi = { Int(s, RoiLeft), Int(s, RoiTop), Int(s, RoiWidth), Int(s, RoiHeight) };
                    roi[key - RoiLeft] = (int)value;
                    return SetRoi(s, roi[0], roi[1], roi[2], roi[3]);
                }
                if (key == ImageType)
                {
                    int bytes = (int)value == 0 ? 1 : ((int)value == 1 || (int)value == 7 ? 2 : 0);
                    if (bytes == 0)
                        return InvalidParameter;
                    s.Attributes[BytesPerPixel].Value = bytes;
                }
                uint[] vector = value as uint[];
                if (vector != null)
                {
                    uint[] stored = (uint[])a.Value;
                    if (vector.Length > stored.Length)
                        return InvalidParameter;
                    Array.Clear(stored, 0, stored.Length);
                    vector.CopyTo(stored, 0);
                }
                else
                    a.Value = value;
                return Success;
            });
        }

        public static int GetCameraAttribute(uint sessionId, string name, out object value)
        {
            value = null;
            lock (Sync)
            {
                Session s;
                if (!Find(sessionId, out s))
                    return InvalidHandle;
                return s.CameraAttributes.TryGetValue(name, out value) ? Success : AttributeNotFound;
            }
        }

        public static int SetCameraAttribute(uint sessionId, string name, object value)
        {
            return WithSession(sessionId, s =>
            {
                object old;
                if (!s.CameraAttributes.TryGetValue(name, out old))
                    return AttributeNotFound;
                if (old.GetType() != value.GetType())
                    return InvalidParameter;
                s.CameraAttributes[name] = value;
                return Success;
            });
        }

        private static int Int(Session s, int key)
        {
            return (int)s.Attributes[key].Value;
        }

        private static int SetRoi(Session s, int left, int top, int width, int height)
        {
            if (left < 0 || top < 0 || width <= 0 || height <= 0 || left + width > SensorWidth || top + height > SensorHeight)
                return InvalidParameter;
            s.Attributes[RoiLeft].Value = left;
            s.Attributes[RoiTop].Value = top;
            s.Attributes[RoiWidth].Value = width;
            s.Attributes[RoiHeight].Value = height;
            s.Attributes[RowPixels].Value = width;
            return Success;
        }

        public static int ConfigureRoi(uint sessionId, int left, int top, int width, int height)
        {
            lock (Sync)
            {
                Session s;
                return Find(sessionId, out s) ? SetRoi(s, left, top, width, height) : InvalidHandle;
            }
        }

        // Mode 0 shrinks the rectangle to the 4-pixel grid, mode 1 expands it; the result stays on the sensor.
        public static int FitRoi(uint sessionId, int mode, int[] roi)
        {
            return WithSession(sessionId, s =>
            {
                int right = roi[0] + roi[2], bottom = roi[1] + roi[3];
                int grow = mode == 1 ? 3 : 0, shrink = mode == 1 ? 0 : 3;
                int left = Math.Max(0, (roi[0] + shrink) / 4 * 4), top = Math.Max(0, (roi[1] + shrink) / 4 * 4);
                right = Math.Min(SensorWidth, (right + grow) / 4 * 4);
                bottom = Math.Min(SensorHeight, (bottom + grow) / 4 * 4);
                if (right <= left || bottom <= top)
                    return InvalidParameter;
                roi[0] = left;
                roi[1] = top;
                roi[2] = right - left;
                roi[3] = bottom - top;
                return Success;
            });
        }

        // Type 0 sets the table for even rows, 1 for odd rows and 2 for both.
        public static int SetLookupTable(uint sessionId, int type, int[] table)
        {
            return WithSession(sessionId, s =>
            {
                if (type < 0 || type > 2 || table.Length == 0)
                    return InvalidParameter;
                if (type != 1)
                    s.Luts[0] = (int[])table.Clone();
                if (type != 0)
                    s.Luts[1] = (int[])table.Clone();
                return Success;
            });
        }
        #endregion

        #region Frames
        private static int FrameBytes(Session s)
        {
            return Int(s, RowPixels) * Int(s, RoiHeight) * Int(s, BytesPerPixel);
        }

        public static int GetBufferSize(uint sessionId, out int size)
        {
            size = 0;
            lock (Sync)
            {
                Session s;
                if (!Find(sessionId, out s))
                    return InvalidHandle;
                size = FrameBytes(s);
                return Success;
            }
        }

        // Waits for the configured triggers, then counts one frame and moves the encoder on.
        private static int NextFrame(Session s, out long frame)
        {
            frame = -1;
            int status = WaitTriggers(s);
            if (status != Success)
                return status;
            frame = s.Frames++;
            s.Attributes[EncoderPosition].Value = (ulong)s.Attributes[EncoderPosition].Value + 1;
            SetStatusLine(s, StatusFrameDone, true);
            SetStatusLine(s, StatusFrameDone, false);
            return Success;
        }

        private static void WriteFrame(Session s, long frame, IntPtr destination, int rowPixels)
        {
            int left = Int(s, RoiLeft), top = Int(s, RoiTop), width = Int(s, RoiWidth), height = Int(s, RoiHeight);
            int bytes = Int(s, BytesPerPixel);
            byte[] row = new byte[width * bytes];
            for (int y = 0; y < height; y++)
            {
                int[] lut = s.Luts[(top + y) & 1];
                for (int x = 0; x < width; x++)
                {
                    int value = (int)((frame + left + x + top + y) & (bytes == 1 ? 0xFF : 0xFFFF));
                    if (lut != null && value < lut.Length)
                        value = lut[value];
                    row[x * bytes] = (byte)value;
                    if (bytes == 2)
                        row[x * bytes + 1] = (byte)(value >> 8);
                }
                Marshal.Copy(row, 0, new IntPtr(destination.ToInt64() + (long)y * rowPixels * bytes), row.Length);
            }
        }

        public static int Snap(uint sessionId, IntPtr destination, int rowPixels)
        {
            return WithSession(sessionId, s =>
            {
                long frame;
                int status = NextFrame(s, out frame);
                if (status == Success)
                    WriteFrame(s, frame, destination, rowPixels);
                return status;
            });
        }

        public static int GrabSetup(uint sessionId, bool startNow)
        {
            return WithSession(sessionId, s =>
            {
                s.List = null;
                s.Grabbing = true;
                s.Running = startNow;
                s.LastGrab = -1;
                return Success;
            });
        }

        public static int Grab(uint sessionId, IntPtr destination, int rowPixels, bool waitForNext)
        {
            return WithSession(sessionId, s =>
            {
                if (!s.Grabbing || !s.Running)
                    return NotConfigured;
                int status = Success;
                if (waitForNext || s.LastGrab < 0)
                    status = NextFrame(s, out s.LastGrab);
                if (status == Success)
                    WriteFrame(s, s.LastGrab, destination, rowPixels);
                return status;
            });
        }
        #endregion

        #region Buffer lists
        public static int BufferListCreate(int count, out uint id)
        {
            BufferList list = new BufferList { Slots = new Slot[count] };
            for (int i = 0; i < count; i++)
                list.Slots[i] = new Slot { Command = i == count - 1 ? CommandStop : CommandNext };
            id = Add(list);
            return Success;
        }

        public static int BufferListDispose(uint id)
        {
            return Close(id);
        }

        public static int BufferListLock(uint id, bool locked)
        {
            lock (Sync)
            {
                BufferList list;
                if (!Find(id, out list))
                    return InvalidHandle;
                list.Locked = locked;
                return Success;
            }
        }

        public static int BufferListSet(uint id, int index, int item, long value)
        {
            lock (Sync)
            {
                Slot slot;
                int status = FindSlot(id, index, out slot);
                if (status != Success)
                    return status;
                switch (item)
                {
                    case ItemChannel: slot.Channel = (int)value; break;
                    case ItemSize: slot.Size = (int)value; break;
                    case ItemSkipCount: slot.SkipCount = (int)value; break;
                    case ItemCommand: slot.Command = (int)value; break;
                    case ItemAddress: slot.Address = value; break;
                    default: return InvalidParameter;
                }
                return Success;
            }
        }

        public static int BufferListGet(uint id, int index, int item, out long value)
        {
            value = 0;
            lock (Sync)
            {
                Slot slot;
                int status = FindSlot(id, index, out slot);
                if (status != Success)
                    return status;
                long[] items = { slot.ActualHeight, slot.Channel, slot.Size, slot.SkipCount, slot.Command, slot.Address };
                if (item < 0 || item >= items.Length)
                    return InvalidParameter;
                value = items[item];
                return Success;
            }
        }

        private static int FindSlot(uint id, int index, out Slot slot)
        {
            slot = null;
            BufferList list;
            if (!Find(id, out list))
                return InvalidHandle;
            if (index < 0 || index >= list.Slots.Length)
                return InvalidParameter;
            slot = list.Slots[index];
            return Success;
        }

        // Sets up acquisition into a list. A skip count array, when given, is stored in the slots;
        // ring and sequence setups also set the last command to Loop or Stop.
        public static int ConfigureList(uint sessionId, uint listId, int lastCommand, int[] skipCounts, bool startNow)
        {
            lock (Sync)
            {
                Session s;
                BufferList list;
                if (!Find(sessionId, out s) || !Find(listId, out list))
                    return InvalidHandle;
                if (skipCounts != null && skipCounts.Length != list.Slots.Length && skipCounts.Length != 1)
                    return InvalidParameter;
                bool limit = Int(s, LimitBufferSize) != 0;
                for (int i = 0; i < list.Slots.Length; i++)
                {
                    Slot slot = list.Slots[i];
                    if (slot.Address == 0 || (limit && slot.Size < FrameBytes(s)))
                        return InvalidParameter;
                    if (skipCounts != null)
                        slot.SkipCount = skipCounts[skipCounts.Length == 1 ? 0 : i];
                    if (lastCommand >= 0)
                        slot.Command = i == list.Slots.Length - 1 ? lastCommand : CommandNext;
                    slot.Number = -1;
                }
                s.List = list;
                s.Grabbing = s.Running = false;
                s.NextSlot = 0;
                s.ListFrames = 0;
                s.Extracted = -1;
                return startNow ? Start(s) : Success;
            }
        }

        public static int Start(uint sessionId)
        {
            return WithSession(sessionId, Start);
        }

        // A list that ends in Stop is filled at once; a looping list is filled as buffers are asked for.
        private static int Start(Session s)
        {
            if (s.Grabbing)
            {
                s.Running = true;
                return Success;
            }
            if (s.List == null)
                return NotConfigured;
            s.Running = true;
            SetStatusLine(s, StatusAcquisitionDone, false);
            while (s.Running && !IsLooping(s))
            {
                int status = FillNext(s);
                if (status != Success)
                    return status;
            }
            return Success;
        }

        private static bool IsLooping(Session s)
        {
            foreach (Slot slot in s.List.Slots)
                if (slot.Command == CommandLoop)
                    return true;
            return false;
        }

        private static int FillNext(Session s)
        {
            Slot slot = s.List.Slots[s.NextSlot];
            s.Frames += slot.SkipCount;
            long frame;
            int status = NextFrame(s, out frame);
            if (status != Success)
            {
                s.Running = false;
                return status;
            }
            int height = Int(s, RoiHeight);
            WriteFrame(s, frame, new IntPtr(slot.Address), slot.Size / (height * Int(s, BytesPerPixel)));
            slot.ActualHeight = height;
            slot.Number = s.ListFrames++;
            if (slot.Command == CommandLoop)
                s.NextSlot = 0;
            else if (slot.Command == CommandStop || ++s.NextSlot == s.List.Slots.Length)
                Finish(s);
            return Success;
        }

        private static void Finish(Session s)
        {
            s.Running = false;
            s.NextSlot = 0;
            SetStatusLine(s, StatusAcquisitionDone, true);
        }

        public static int Stop(uint sessionId)
        {
            return WithSession(sessionId, s =>
            {
                if (s.Running)
                    Finish(s);
                return Success;
            });
        }

        public static int Abort(uint sessionId, out uint lastBuffer)
        {
            lastBuffer = 0;
            lock (Sync)
            {
                Session s;
                if (!Find(sessionId, out s))
                    return InvalidHandle;
                lastBuffer = (uint)(s.ListFrames - 1);
                s.Running = s.Grabbing = false;
                return Success;
            }
        }

        public static int GetStatus(uint sessionId, out bool running, out uint lastBuffer)
        {
            running = false;
            lastBuffer = 0;
            lock (Sync)
            {
                Session s;
                if (!Find(sessionId, out s))
                    return InvalidHandle;
                running = s.Running;
                lastBuffer = (uint)(s.Grabbing ? s.LastGrab : s.ListFrames - 1);
                return Success;
            }
        }

        // Acquires one pass through the list and returns when it is done.
        public static int Acquire(uint sessionId)
        {
            return WithSession(sessionId, s =>
            {
                int status = Start(s);
                for (int i = 0; status == Success && s.Running && i < s.List.Slots.Length; i++)
                    status = FillNext(s);
                if (s.Running)
                    Finish(s);
                return status;
            });
        }

        // Starts the list on a worker thread. A list that ends in Stop calls back once when it is
        // filled; a looping list calls back after every buffer for as long as the callback returns nonzero.
        public static int AcquireAsync(uint sessionId, SimulatedCallback callback)
        {
            return WithSession(sessionId, s =>
            {
                if (s.List == null)
                    return NotConfigured;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    int status;
                    bool looping;
                    lock (Sync)
                    {
                        status = Start(s);
                        looping = IsLooping(s);
                        if (status == Success && looping && s.Running)
                            status = FillNext(s);
                    }
                    while (callback(s.Id, status, 0, 0, IntPtr.Zero) != 0 && looping && status == Success)
                    {
                        Thread.Sleep(2);
                        lock (Sync)
                        {
                            if (!s.Running)
                                break;
                            status = FillNext(s);
                        }
                    }
                });
                return Success;
            });
        }

        // Finds the slot holding a buffer number, acquiring up to it on a running looping list.
        private static int Resolve(Session s, uint number, int overwriteMode, out Slot found)
        {
            found = null;
            if (s.List == null)
                return NotConfigured;
            long wanted = number == LastBuffer ? s.ListFrames - 1 : number;
            while (wanted >= s.ListFrames && s.Running)
            {
                int status = FillNext(s);
                if (status != Success)
                    return status;
            }
            if (wanted < 0 || wanted >= s.ListFrames)
                return Timeout;
            foreach (Slot slot in s.List.Slots)
                if (slot.Number == wanted)
                    found = slot;
            if (found != null)
                return Success;
            if (overwriteMode == OverwriteFail)
                return BufferOverwritten;
            foreach (Slot slot in s.List.Slots)
                if (slot.Number >= 0 && (found == null || (slot.Number < found.Number) == (overwriteMode == OverwriteGetOldest)))
                    found = slot;
            return Success;
        }

        public static int Extract(uint sessionId, uint number, out uint extracted, out int index)
        {
            extracted = 0;
            index = 0;
            lock (Sync)
            {
                Session s;
                if (!Find(sessionId, out s))
                    return InvalidHandle;
                if (number == NoBuffer)
                {
                    extracted = (uint)s.Extracted;
                    s.Extracted = -1;
                    return Success;
                }
                Slot slot;
                int status = Resolve(s, number, OverwriteFail, out slot);
                if (status != Success)
                    return status;
                s.Extracted = slot.Number;
                extracted = (uint)slot.Number;
                index = Array.IndexOf(s.List.Slots, slot);
                return Success;
            }
        }

        public static int Copy(uint sessionId, uint number, int overwriteMode, IntPtr destination, int rowPixels, out uint copied)
        {
            copied = 0;
            lock (Sync)
            {
                Session s;
                if (!Find(sessionId, out s))
                    return InvalidHandle;
                Slot slot;
                int status = Resolve(s, number, overwriteMode, out slot);
                if (status != Success)
                    return status;
                int bytes = Int(s, BytesPerPixel), height = slot.ActualHeight;
                int sourceRow = slot.Size / (height * bytes);
                byte[] row = new byte[Int(s, RoiWidth) * bytes];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(new IntPtr(slot.Address + (long)y * sourceRow * bytes), row, 0, row.Length);
                    Marshal.Copy(row, 0, new IntPtr(destination.ToInt64() + (long)y * rowPixels * bytes), row.Length);
                }
                copied = (uint)slot.Number;
                return Success;
            }
        }
        #endregion

        private static uint Add(object item)
        {
            lock (Sync)
            {
                uint id = _nextHandle++;
                Handles.Add(id, item);
                return id;
            }
        }

        private static bool Find<T>(uint id, out T item) where T : class
        {
            lock (Sync)
            {
                object o;
                Handles.TryGetValue(id, out o);
                item = o as T;
                return item != null;
            }
        }
    }
}
