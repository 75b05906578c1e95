/*
 * Stand-in for the NationalInstruments common library's exception builder: small factories for the
 * standard argument exceptions, which the acquisition library throws and extends.
 */
using System;
using System.ComponentModel;

namespace NationalInstruments.Restricted
{
    public class ExceptionBuilderBase
    {
        protected ExceptionBuilderBase()
        {
        }

        public static ArgumentNullException ArgumentNull(string parameterName)
        {
            return new ArgumentNullException(parameterName);
        }

        public static ArgumentOutOfRangeException ArgumentOutOfRange(string parameterName)
        {
            return new ArgumentOutOfRangeException(parameterName);
        }

        public static ArgumentException EmptyString(string parameterName)
        {
            return new ArgumentException("The string must not be empty.", parameterName);
        }

        public static InvalidEnumArgumentException InvalidEnumArgument(string parameterName, int value, Type enumType)
        {
            return new InvalidEnumArgumentException(parameterName, value, enumType);
        }
    }
}
