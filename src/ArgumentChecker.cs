/*
 * Extension guards that throw when an argument is null, empty or whitespace, and otherwise return
 * the same value so the check can sit inline, as in name.NotEmpty("name").
 */
using System;

namespace Cyvanix.Client.Win
{
    public static class ArgumentChecker
    {
        /// <summary>
        /// For a non-nullable value type T the null test is always false, so the value passes
        /// straight through.
        /// </summary>
        public static T NotNull<T>(this T parameter, string parameterName = "[not specified]")
        {
            if (parameter == null)
                throw new ArgumentNullException(parameterName, "Should not be null.");

            return parameter;
        }

        public static String NotEmpty(this String parameter, string parameterName = "[not specified]")
        {
            if (String.IsNullOrEmpty(parameter))
                throw new ArgumentException("String should not be empty.", parameterName);

            return parameter;
        }

        /// <summary>
        /// IsNullOrWhiteSpace also covers null and "", so this check includes NotEmpty's.
        /// </summary>
        public static String NotWhitespace(this String parameter, string parameterName = "[not specified]")
        {
            if (String.IsNullOrWhiteSpace(parameter))
                throw new ArgumentException("String should not be whitespace.", parameterName);

            return parameter;
        }
    }
}
