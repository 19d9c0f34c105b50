// Stand-in for UnityEngine.InputSystem.LowLevel (Input System package): input events (state and delta-state events
// carrying device state bytes), InputEventPtr over them, and InputState.currentTime.
using System;
using Unity.Collections;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputEventTypeInfo
    {
        internal FourCC typeStatic { get; }
    }

    // One event as the stand-in keeps it: a header and the state bytes it carries, starting at stateOffset.
    internal sealed class InputEventData
    {
        static int s_NextId = 1;

        internal FourCC m_Type;
        internal int m_DeviceId;
        internal double m_Time;
        internal bool m_Handled;
        internal FourCC m_StateFormat;
        internal int m_StateOffset;
        internal byte[] m_State = Array.Empty<byte>();
        internal int m_Id = s_NextId++;

        internal InputEventData Clone()
        {
            var copy = (InputEventData)MemberwiseClone();
            copy.m_State = (byte[])m_State.Clone();
            copy.m_Id = s_NextId++;
            return copy;
        }
    }

    public struct InputEventPtr
    {
        internal InputEventData m_Data;

        internal InputEventPtr(InputEventData data)
        {
            m_Data = data;
        }

        internal bool valid => m_Data != null;

        internal int deviceId
        {
            get => m_Data != null ? m_Data.m_DeviceId : InputDevice.InvalidDeviceId;
            set => Data.m_DeviceId = value;
        }

        public double time
        {
            get => m_Data != null ? m_Data.m_Time : 0.0;
            set => Data.m_Time = value;
        }

        InputEventData Data
        {
            get
            {
                if (m_Data == null)
                {
                    throw new NullReferenceException("The event pointer is null");
                }
                return m_Data;
            }
        }

        public bool IsA<TOtherEvent>() where TOtherEvent : struct, IInputEventTypeInfo
        {
            return m_Data != null && m_Data.m_Type == default(TOtherEvent).typeStatic;
        }

        public override string ToString()
        {
            return m_Data == null ? "null" : "id=" + m_Data.m_Id + " type=" + m_Data.m_Type + " device=" + m_Data.m_DeviceId + " time=" + m_Data.m_Time;
        }
    }

    public struct StateEvent : IInputEventTypeInfo
    {
        internal const int Type = 0x53544154; // 'STAT'

        public FourCC typeStatic => Type;

        // An event carrying the device's whole state, initialised from the device's current state.
        public static NativeArray<byte> From(InputDevice device, out InputEventPtr eventPtr, Allocator allocator = Allocator.Temp)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }
            var data = new InputEventData
            {
                m_Type = Type,
                m_DeviceId = device.m_DeviceId,
                m_Time = InputState.currentTime,
                m_StateFormat = device.m_StateFormat,
                m_StateOffset = 0,
                m_State = (byte[])device.m_State.Clone(),
            };
            eventPtr = new InputEventPtr(data);
            return new NativeArray<byte>(Math.Max(1, 20 + data.m_State.Length), allocator);
        }
    }

    public struct DeltaStateEvent : IInputEventTypeInfo
    {
        internal const int Type = 0x444C5441; // 'DLTA'

        public FourCC typeStatic => Type;

        // An event carrying just one control's part of its device's state, initialised from the current value.
        internal static NativeArray<byte> From(InputControl control, out InputEventPtr eventPtr, Allocator allocator = Allocator.Temp)
        {
            if (control == null)
            {
                throw new ArgumentNullException(nameof(control));
            }
            InputDevice device = control.device;
            if (device == null)
            {
                throw new ArgumentException("Control is not part of a device", nameof(control));
            }
            InputStateRange.Of(control, out int start, out int end);
            start = Math.Clamp(start, 0, device.m_State.Length);
            end = Math.Clamp(end, start, device.m_State.Length);
            var bytes = new byte[end - start];
            Array.Copy(device.m_State, start, bytes, 0, bytes.Length);
            var data = new InputEventData
            {
                m_Type = Type,
                m_DeviceId = device.m_DeviceId,
                m_Time = InputState.currentTime,
                m_StateFormat = device.m_StateFormat,
                m_StateOffset = start,
                m_State = bytes,
            };
            eventPtr = new InputEventPtr(data);
            return new NativeArray<byte>(Math.Max(1, 24 + bytes.Length), allocator);
        }
    }

    public static class InputState
    {
        public static double currentTime => Time.unscaledTimeAsDouble;
    }

    // The span of state bytes a control (and everything under it) covers.
    internal static class InputStateRange
    {
        internal static void Of(InputControl control, out int start, out int end)
        {
            start = control.m_StateOffset;
            end = control.m_StateOffset + control.m_StateSize;
            if (control is Controls.EitherButtonControl either)
            {
                start = Math.Min(either.m_First.m_StateOffset, either.m_Second.m_StateOffset);
                end = Math.Max(either.m_First.m_StateOffset, either.m_Second.m_StateOffset) + 4;
            }
            foreach (InputControl child in control.m_Children)
            {
                Of(child, out int childStart, out int childEnd);
                start = Math.Min(start, childStart);
                end = Math.Max(end, childEnd);
            }
        }
    }
}
