/*
 * Passes a session's handle to the serial routines of ImaqSessionManager for writing bytes,
 * reading up to a maximum count, reading an exact count and flushing. Each public method checks
 * the session handle before making its call, so an invalid session fails before the serial
 * routines run. Apart from the session reference, it holds no buffer or state of its own.
 */
using System;
using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <summary>
    /// Manages serial communications.
    /// </summary>
    public sealed class ImaqSerialConnection
    {
        /// <summary>
        /// Set once by the internal constructor. The handle is read from it on every call instead
        /// of being stored here.
        /// </summary>
        private ImaqSession _session;
        internal ImaqSerialConnection(ImaqSession session)
        {
            _session = session;
        }

        #region Public Methods

        /// <summary>
        /// Writes bytes to the serial interface. This function returns when each character has been sent and does not wait for a response.
        /// </summary>
        /// <param name="buffer"> 
        /// Indicates a buffer used to transmit the request.
        /// </param>
        /// <param name="timeout">
        /// Indicates the timeout, in milliseconds, for the operation.
        /// </param>
        /// <exception cref="ImaqException">
        /// the serial port buffer is full.
        /// </exception>
        /// <exception cref="ImaqException">
        /// An error occurs while writing to the serial port.
        /// </exception>
        /// <exception cref="ImaqException">
        /// The attempt to write to the serial port timed out.
        /// </exception>
        public void Write(byte[] buffer, int timeout)
        {
            _session.ValidateSessionHandle();

            // The buffer and timeout are passed through unchanged. This class makes no null or
            // length check of its own.
            Internal.ImaqSessionManager.WriteSerial(_session.Handle, buffer, timeout);
        }

        /// <summary>
        /// Read bytes from the serial buffer.
        /// </summary>
        /// <param name="maxExpectedBytes">
        /// Indicates the maximum number of bytes to be returned.
        /// If this parameter is set to 0, the function returns immediately.
        /// </param>
        /// <param name="timeout">
        /// Indicates the timeout, in milliseconds, for the operation.
        /// </param>
        /// <returns>
        /// Byte array of bytes read from the serial interface.
        /// </returns>
        public byte[] Read(int maxExpectedBytes, int timeout)
        {
            _session.ValidateSessionHandle();

            // maxExpectedBytes is an upper limit, and ImaqSessionManager.Read decides how many
            // bytes actually come back.
            return Internal.ImaqSessionManager.Read(_session.Handle, maxExpectedBytes, timeout);
        }

        /// <summary>
        /// Read a precise number of bytes from the serial buffer.
        /// </summary>
        /// <param name="bytesToRead">
        /// Indicates the number of bytes you are trying to read.
        /// </param>
        /// <param name="timeout">
        /// Indicates the timeout, in milliseconds, for the operation.
        /// </param>
        /// <returns>
        /// Byte array of bytes read from the serial interface.
        /// </returns>
        /// <remarks>
        /// If you call this function and not enough bytes are received, a timeout error occurs, 
        /// but the value you provide as an argument still is returned. Use 
        /// <see cref="ImaqException.Error"/>
        /// to see if a timeout error (-1074388264) occurred.
        /// </remarks> 
        /// <exception cref="ImaqException">
        /// A timeout error occurs.
        /// </exception> 
        public byte[] ReadBytes(int bytesToRead, int timeout)
        {
            _session.ValidateSessionHandle();

            // Unlike Read, this asks for an exact byte count. Per the remarks, a shortfall raises
            // a timeout error whose code the caller can check.
            return Internal.ImaqSessionManager.ReadBytes(_session.Handle, bytesToRead, timeout);
        }

        /// <summary>
        /// Flushes the serial buffer.
        /// </summary>
        public void Flush()
        {
            _session.ValidateSessionHandle();
            // Passes only the handle, with no timeout, to ImaqSessionManager.FlushSerial.
            Internal.ImaqSessionManager.FlushSerial(_session.Handle);
        }

        #endregion
    }
}
