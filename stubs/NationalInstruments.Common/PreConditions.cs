/*
 * Stand-in for the NationalInstruments common library's argument checks.
 */
using System;

namespace NationalInstruments.Restricted
{
    public static class PreConditions
    {
        public static void CheckArgumentNull(object value, string parameterName)
        {
            if (value == null)
                throw ExceptionBuilderBase.ArgumentNull(parameterName);
        }

        public static void CheckNotNullAndNotEmpty(string value, string parameterName)
        {
            CheckArgumentNull(value, parameterName);
            if (value.Length == 0)
                throw ExceptionBuilderBase.EmptyString(parameterName);
        }

        public static void CheckNonNegative(int value, string parameterName)
        {
            if (value < 0)
                throw ExceptionBuilderBase.ArgumentOutOfRange(parameterName);
        }

        public static void CheckEnum<T>(T value) where T : struct
        {
            if (!Enum.IsDefined(typeof(T), value))
                throw ExceptionBuilderBase.InvalidEnumArgument("value", (int)Convert.ToInt64(value), typeof(T));
        }

        public static void CheckNotEnumValue<T>(T value, T excluded, Exception exception) where T : struct
        {
            if (value.Equals(excluded))
                throw exception;
        }
    }
}
