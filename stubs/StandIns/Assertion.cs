// Stand-in for the panel runtime's assertion helpers (Core.Utilities.Assertion).
using System;

namespace Core.Utilities.Assertion
{
    public static class Assert
    {
        public static void IsNotNull(object value, string message)
        {
            if (value == null)
                throw new ArgumentNullException(null, message);
        }

        public static void IsNotNullOrEmpty(string value, string message)
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException(message);
        }
    }
}
