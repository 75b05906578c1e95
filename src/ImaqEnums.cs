/*
 * The public enumerations of the acquisition library. Values that reach the driver are the
 * driver's own codes.
 */
using System;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <summary>
    /// Sets whether a buffer collection holds VisionImage objects or PixelValue2D arrays.
    /// </summary>
    public enum ImaqBufferCollectionType
    {
        VisionImage,
        PixelValue2D
    }

    public enum ImaqBufferLocation
    {
        System
    }

    /// <summary>
    /// The shown code sends only two of these: ImaqSessionManager ends a ring with Loop and a
    /// sequence with Stop. SetBufferElement sends any value as its long number.
    /// </summary>
    public enum ImaqBufferCommand
    {
        Next = 0,
        Loop = 1,
        Stop = 2
    }

    /// <summary>
    /// ImaqSessionManager.Copy passes the chosen mode to the driver as its int value.
    /// </summary>
    public enum ImaqOverwriteMode
    {
        GetOldest = 0,
        FailIfOverwritten = 1,
        GetNewest = 2
    }

    /// <summary>
    /// The enum is based on uint so that its two values, the top two of the uint range, fit. Enums
    /// based on uint are outside the Common Language Specification, hence the attribute.
    /// </summary>
    [CLSCompliant(false)]
    public enum ImaqSpecialBuffer : uint
    {
        Last = 0xFFFFFFFE,
        None = 0xFFFFFFFF
    }

    [CLSCompliant(false)]
    public enum ImaqSignalType
    {
        External = 0,
        Rtsi = 1,
        IsoIn = 2,
        IsoOut = 3,
        Status = 4
    }

    public enum ImaqSignalStatus
    {
        None = 0,
        AcquisitionDone = 1,
        FrameDone = 2
    }

    public enum ImaqSignalState
    {
        Rising = 0,
        Falling = 1,
        High = 2,
        Low = 3
    }

    /// <summary>
    /// ImaqSessionManager reduces polarity to a bool, which is true only for ActiveHigh.
    /// </summary>
    public enum ImaqTriggerPolarity
    {
        ActiveLow = 0,
        ActiveHigh = 1
    }

    public enum ImaqTriggerAction
    {
        None = 0,
        Capture = 1,
        Line = 2
    }

    public enum ImaqTriggerDriveSource
    {
        Disabled = 0,
        Low = 1,
        High = 2
    }

    public enum ImaqPulseTimebase
    {
        Ticks = 0,
        Seconds = 1
    }

    public enum ImaqPulseMode
    {
        Single = 0,
        SingleRearm = 1,
        Train = 2
    }

    public enum ImaqRoiFitMode
    {
        Shrink = 0,
        Expand = 1
    }

    public enum ImaqLookupTableType
    {
        EvenField = 0,
        OddField = 1,
        BothFields = 2
    }

    /// <summary>
    /// DecodeBayerColorImage puts the red sample of GB, GR, BG and RG at cell position 2, 1, 3 and
    /// 0. Blue sits at the opposite corner.
    /// </summary>
    public enum ImaqBayerPattern
    {
        GB,
        GR,
        BG,
        RG
    }

    /// <summary>
    /// CheckErrorAndThrow throws for any negative status and casts it to this type. A code not
    /// listed here still converts and prints as its number, for example -42.
    /// </summary>
    public enum ImaqError
    {
        Success = 0,
        Timeout = -1,
        InterfaceNotFound = -2,
        InvalidHandle = -3,
        AttributeNotFound = -4,
        AttributeReadOnly = -5,
        InvalidParameter = -6,
        NotConfigured = -7,
        BufferOverwritten = -8
    }

    /// <summary>
    /// Each value is the driver's key for that attribute. ImaqSessionManager reads RoiLeft, RoiTop,
    /// RoiWidth, RoiHeight and ImageType as ints, and LimitBufferSize is written as 1 or 0.
    /// </summary>
    public enum ImaqStandardAttribute
    {
        RoiLeft = 1,
        RoiTop = 2,
        RoiWidth = 3,
        RoiHeight = 4,
        RowPixels = 5,
        BytesPerPixel = 6,
        ImageType = 7,
        FrameWait = 8,
        EncoderPosition = 9,
        FrameRate = 10,
        CameraName = 11,
        PulseWaveform = 12,
        LineCounts = 13,
        LimitBufferSize = 14
    }

    [Flags]
    public enum ImaqModeCommand
    {
        None = 0,
        Configure = 1
    }

    public enum ImaqAttributeSessionType
    {
        Unknown = 0,
        Interface = 1,
        Session = 2
    }
}
