/*
 * Builds the exceptions the library throws: the argument exceptions of ExceptionBuilderBase, the
 * library's own messages, and ImaqException for a failing driver status.
 */
using System;
using System.Globalization;
using NationalInstruments.Restricted;

namespace NationalInstruments.Vision.Acquisition.Imaq.Internal
{
    /// <summary>
    /// Holds static factories only, and the private constructor keeps it from being created. Every
    /// method except CheckErrorAndThrow returns the exception rather than throwing it. Callers
    /// write throw ExceptionBuilder.Name(), so the compiler sees the throw at the call site.
    /// </summary>
    internal sealed class ExceptionBuilder : ExceptionBuilderBase
    {
        private ExceptionBuilder()
        {
        }

        /// <summary>
        /// Zero and positive statuses pass, so only negative driver codes throw. For -1 the message
        /// reads "Timeout (-1)" and the exception carries ImaqError.Timeout, while an unlisted code
        /// such as -42 prints as -42 twice. The invariant culture keeps the number's text the same
        /// on every machine.
        /// </summary>
        internal static void CheckErrorAndThrow(int status)
        {
            if (status >= 0)
                return;
            ImaqError error = (ImaqError)status;
            throw new ImaqException(String.Format(CultureInfo.InvariantCulture,
                "The acquisition driver reported an error: {0} ({1}).", error, status), error);
        }

        /// <summary>
        /// Both range factories pass the parameter name, so the exception's ParamName points at the
        /// offending argument.
        /// </summary>
        internal static ArgumentOutOfRangeException ArgumentLessThanZero(string parameterName)
        {
            return new ArgumentOutOfRangeException(parameterName, "The value must not be less than zero.");
        }

        internal static ArgumentOutOfRangeException ArgumentGreaterThanCount(string parameterName)
        {
            return new ArgumentOutOfRangeException(parameterName, "The value must be less than the number of items.");
        }

        /// <summary>
        /// The first argument is the object name that ObjectDisposedException puts in its message.
        /// The collection, buffer and pulse variants follow the same pattern.
        /// </summary>
        internal static ObjectDisposedException SessionDisposed()
        {
            return new ObjectDisposedException("ImaqSession", "The session has been closed.");
        }

        internal static ObjectDisposedException BufferCollectionDisposed()
        {
            return new ObjectDisposedException("ImaqBufferCollection", "The buffer collection has been disposed.");
        }

        internal static ObjectDisposedException BufferDisposed()
        {
            return new ObjectDisposedException("ImaqBuffer", "The buffer has been disposed.");
        }

        internal static ObjectDisposedException PulseDisposed()
        {
            return new ObjectDisposedException("ImaqPulse", "The pulse has been disposed.");
        }

        internal static InvalidOperationException NoBufferListConfigured()
        {
            return new InvalidOperationException("No buffer collection has been configured for acquisition.");
        }

        /// <summary>
        /// Unlike the pixel-array variants, an image mismatch is reported as an ImageException.
        /// </summary>
        internal static ImageException ImageIncorrectType()
        {
            return new ImageException("The image type does not match the image type of the session.");
        }

        internal static ArgumentException PixelArrayIncorrectType()
        {
            return new ArgumentException("The pixel array type does not match the image type of the session.");
        }

        internal static ArgumentException PixelArrayTooSmall()
        {
            return new ArgumentException("The pixel array is too small.");
        }

        internal static ArgumentException UnknownPixelType()
        {
            return new ArgumentException("The pixel type is unknown.");
        }

        internal static ArgumentException InvalidSourceImageType()
        {
            return new ArgumentException("The source must hold U8, U16 or I16 pixels.");
        }

        internal static ArgumentException InvalidDestinationImageType()
        {
            return new ArgumentException("The destination must hold Rgb32 pixels.");
        }

        /// <summary>
        /// This reports a problem with the attribute itself, as an InvalidOperationException.
        /// UnsupportedDataType instead blames the caller's value, as an ArgumentException.
        /// </summary>
        internal static InvalidOperationException UnknownDataType()
        {
            return new InvalidOperationException("The attribute has an unknown data type.");
        }

        internal static ArgumentException UnsupportedDataType()
        {
            return new ArgumentException("The value's type is not supported by this attribute.");
        }

        internal static ArgumentException NonexistentPrivateAttribute()
        {
            return new ArgumentException("The session has no private attribute with this key.");
        }

        /// <summary>
        /// The three duplicate-name factories all return an ArgumentException and differ only in
        /// their message.
        /// </summary>
        internal static ArgumentException TriggerAlreadyExists()
        {
            return new ArgumentException("A trigger with this name already exists.");
        }

        internal static ArgumentException PulseAlreadyExists()
        {
            return new ArgumentException("A pulse with this name already exists.");
        }

        internal static ArgumentException SignalAlreadyExists()
        {
            return new ArgumentException("A signal with this name or descriptor already exists.");
        }

        internal static ArgumentException SignalTypeStatus()
        {
            return new ArgumentException("A status signal must be described by its status.");
        }
    }
}
