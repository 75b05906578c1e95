/*
 * Provides a typed handle to one driver attribute of a session, identified by an integer key and a
 * declared value type. GetValue reads the attribute from the driver and boxes it as int, ulong,
 * double, string or uint[]. SetValue accepts certain boxed .NET types, converts the value to the
 * declared type and writes it. Name and DisplayName are fetched from the driver on each access,
 * while Key and Type come from fields set by the constructor in ImaqAttribute.Description.cs.
 */
namespace NationalInstruments.Vision.Acquisition.Imaq
{
	#region Namespaces
	using NationalInstruments.Restricted;
	using NationalInstruments.Vision.Acquisition.Imaq.Internal;
	using System;
	#endregion

	/// <summary>
	/// Represents a single IMAQ acquisition attribute.
	/// </summary>
	public partial class ImaqAttribute
	{
		#region Private Constants
		/// <summary>
		/// Element counts used when reading PGWaveformVector and MaxLinesVector attributes as uint
		/// arrays.
		/// </summary>
		private const int PGWaveformVectorLength = 32;
		private const int MaxLinesVectorLength = 64;
		#endregion

		#region Private Fields
		private int _key;
		private ImaqAttributeType _type;
		/// <summary>
		/// The driver-level type, used only to size array reads. _type decides how values are boxed
		/// and converted.
		/// </summary>
		private ImaqAttrType _underlyingType;
		private ImaqSession _session;
		#endregion

		#region Internal Properties
		/// <summary>
		/// Gets the parent session of this attribute.
		/// </summary>
		internal ImaqSession Session
		{
			get
			{
				return _session;
			}
		}
		/// <summary>
		/// The number of elements to request for array attributes: 32 or 64 depending on the
		/// underlying type, and 0 for any other type. That value is what GetValue passes for a
		/// UInt32Array attribute whose underlying type is neither vector.
		/// </summary>
		internal int ArrayLength
		{
			get
			{
				switch (_underlyingType)
				{
					case ImaqAttrType.PGWaveformVector:
						return PGWaveformVectorLength;
					case ImaqAttrType.MaxLinesVector:
						return MaxLinesVectorLength;
				}
				return 0;
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// Gets the identity of this attribute.
		/// </summary>
		public int Key
		{
			get
			{
				return _key;
			}
		}
		/// <summary>
		/// Gets the name of this attribute.
		/// </summary>
		public string Name
		{
			get
			{
				// Queried from the driver on every access and requires a live session. Key and
				// Type, by contrast, still work after the session closes.
				_session.ValidateSessionHandle();
				return ImaqAttributeManager.GetAttributeName(_session.Handle, _key);
			}
		}
		/// <summary>
		/// Gets the type of this attribute.
		/// </summary>
		public ImaqAttributeType Type
		{
			get
			{
				return _type;
			}
		}
		/// <summary>
		/// Gets the display name of this attribute.
		/// </summary>
		public string DisplayName
		{
			get
			{
				_session.ValidateSessionHandle();
				return ImaqAttributeManager.GetAttributeDisplayName(_session.Handle, _key);
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Gets the value of this attribute.
		/// </summary>
		/// <returns>
		/// Returns an object with the attribute's data.
		/// </returns>
		public object GetValue()
		{
			_session.ValidateSessionHandle();

			// Each branch reads into a typed local and returns it boxed, so callers must unbox to
			// the exact type, for example (ulong)attribute.GetValue() for a UInt64 attribute.
			switch (_type)
			{
				case ImaqAttributeType.Int32:
				{
					int i;
					ImaqAttributeManager.GetAttribute(_session.Handle, _key, out i);
					return i;
				}
				case ImaqAttributeType.UInt64:
				{
					ulong u;
					ImaqAttributeManager.GetAttribute(_session.Handle, _key, out u);
					return u;
				}
				case ImaqAttributeType.Double:
				{
					double d;
					ImaqAttributeManager.GetAttribute(_session.Handle, _key, out d);
					return d;
				}
				case ImaqAttributeType.String:
				{
					string s;
					ImaqAttributeManager.GetAttribute(_session.Handle, _key, out s);
					return s;
				}
				case ImaqAttributeType.UInt32Array:
				{
					uint[] uArray;
					// The requested length comes from ArrayLength, not from the driver.
					ImaqAttributeManager.GetAttribute(_session.Handle, _key, ArrayLength, out uArray);
					return uArray;
				}
			}
			// Reached only for a declared type other than the five handled above.
			throw ExceptionBuilder.UnknownDataType();
		}

		/// <summary>
		/// Sets the value of this attribute.
		/// </summary>
		/// <param name="value">An object with the data to set.</param>
		/// <exception cref="ArgumentNullException">
		/// Thrown when <paramref name="value"/> is a null reference (Nothing in Visual Basic). 
		/// </exception>
		public void SetValue(object value)
		{
			_session.ValidateSessionHandle();

			if (value == null)
				throw ExceptionBuilderBase.ArgumentNull("value");

			// Matching is by exact runtime type, so a boxed enum, a char or an int[] is rejected
			// even where a numeric conversion would exist.
			Type t = value.GetType();
			// Int32 accepts integral types of up to 32 bits. Long and ulong values are rejected
			// here.
			if (_type == ImaqAttributeType.Int32)
			{
				if (t == typeof(sbyte))
				{
					sbyte s = (sbyte)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (int)s);
				}
				else if (t == typeof(byte))
				{
					byte b = (byte)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (int)b);
				}
				else if (t == typeof(short))
				{
					short s = (short)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (int)s);
				}
				else if (t == typeof(ushort))
				{
					ushort u = (ushort)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (int)u);
				}
				else if (t == typeof(int))
				{
					int i = (int)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, i);
				}
				else if (t == typeof(uint))
				{
					uint u = (uint)value;
					// Converted with a plain cast. Unless overflow checking is enabled, values
					// above int.MaxValue wrap, so 4294967295u is sent as -1.
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (int)u);
				}
				else
					throw ExceptionBuilder.UnsupportedDataType();
			}
			else if (_type == ImaqAttributeType.UInt64)
			{
				if (t == typeof(sbyte))
				{
					sbyte s = (sbyte)value;
					// Signed inputs are cast to ulong, so under unchecked conversion -1 is sent as
					// 18446744073709551615.
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (ulong)s);
				}
				else if (t == typeof(byte))
				{
					byte b = (byte)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (ulong)b);
				}
				else if (t == typeof(short))
				{
					short s = (short)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (ulong)s);
				}
				else if (t == typeof(ushort))
				{
					ushort u = (ushort)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (ulong)u);
				}
				else if (t == typeof(int))
				{
					int i = (int)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (ulong)i);
				}
				else if (t == typeof(uint))
				{
					uint u = (uint)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (ulong)u);
				}
				else if (t == typeof(long))
				{
					long l = (long)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (ulong)l);
				}
				else if (t == typeof(ulong))
				{
					ulong l = (ulong)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, l);
				}
				else
					throw ExceptionBuilder.UnsupportedDataType();
			}
			else if (_type == ImaqAttributeType.Double)
			{
				if (t == typeof(sbyte))
				{
					sbyte s = (sbyte)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (double)s);
				}
				else if (t == typeof(byte))
				{
					byte b = (byte)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (double)b);
				}
				else if (t == typeof(short))
				{
					short s = (short)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (double)s);
				}
				else if (t == typeof(ushort))
				{
					ushort u = (ushort)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (double)u);
				}
				else if (t == typeof(int))
				{
					int i= (int)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (double)i);
				}
				else if (t == typeof(uint))
				{
					uint u = (uint)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (double)u);
				}
				else if (t == typeof(long))
				{
					// Large integers can round when converted to double. For example,
					// 9007199254740993 becomes 9007199254740992.
					long l = (long)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (double)l);
				}
				else if (t == typeof(ulong))
				{
					ulong l = (ulong)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (double)l);
				}
				else if (t == typeof(decimal))
				{
					decimal d = (decimal)value;
					// A decimal is rounded to the nearest double.
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (double)d);
				}
				else if (t == typeof(float))
				{
					float f = (float)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, (double)f);
				}
				else if (t == typeof(double))
				{
					double d = (double)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, d);
				}
				else
					throw ExceptionBuilder.UnsupportedDataType();
			}
			else if (_type == ImaqAttributeType.String)
			{
				if (t == typeof(string))
				{
					string s = (string)value;
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, s);
				}
				else
					throw ExceptionBuilder.UnsupportedDataType();
			}
			else if (_type == ImaqAttributeType.UInt32Array)
			{
				// Only an exact uint[] is accepted, and its length is not compared with
				// ArrayLength here.
				if (t == typeof(uint[]))
				{
					uint[] uArray = value as uint[];
					ImaqAttributeManager.SetAttribute(_session.Handle, _key, uArray);
				}
				else
					throw ExceptionBuilder.UnsupportedDataType();
			}
			else
			{
				// Raises the same unknown-type error as GetValue, but only after the session and
				// null checks pass.
				throw ExceptionBuilder.UnknownDataType();
			}
		}
		#endregion

	}
}
