namespace System.Text.RegularExpressions.Generated
{
    using System;
    using System.Buffers;
    using System.CodeDom.Compiler;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;

    /// <summary>Custom Regex derived type matching one character outside letters, digits, '_', '-' and '+'.</summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "8.0.14.7010")]
    internal sealed class NonNameCharPlusRegex : Regex
    {
        private NonNameCharPlusRegex()
        {
            pattern = "[^a-zA-Z0-9_\\-+]";
            roptions = RegexOptions.None;
            ValidateMatchTimeout(RegexGeneratedHelpers.s_defaultTimeout);
            internalMatchTimeout = RegexGeneratedHelpers.s_defaultTimeout;
            factory = new RunnerFactory();
            capsize = 1;
        }

        internal static readonly NonNameCharPlusRegex Instance = new NonNameCharPlusRegex();

        /// <summary>Provides a factory for creating <see cref="RegexRunner"/> instances to be used by methods on <see cref="Regex"/>.</summary>
        private sealed class RunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by methods on <see cref="Regex"/>.</summary>
            protected override RegexRunner CreateInstance() => new Runner();

            private sealed class Runner : RegexRunner
            {
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    if (TryFindNextPossibleStartingPosition(inputSpan))
                    {
                        int pos = runtextpos;
                        int end = runtextpos = pos + 1;
                        Capture(0, pos, end);
                    }
                }

                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    if ((uint)pos < (uint)inputSpan.Length && inputSpan.Slice(pos).IndexOfAnyExcept(RegexGeneratedHelpers.s_ascii_28FF03FEFFFF87FEFFFF07) is >= 0 and int i)
                    {
                        pos += i;
                        runtextpos = pos;
                        return true;
                    }
                    else
                    {
                        runtextpos = inputSpan.Length;
                        return false;
                    }
                }
            }
        }
    }

    /// <summary>Custom Regex derived type matching one character outside letters, digits, '_' and '-'.</summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "8.0.14.7010")]
    internal sealed class NonNameCharRegex : Regex
    {
        private NonNameCharRegex()
        {
            pattern = "[^a-zA-Z0-9_\\-]";
            roptions = RegexOptions.None;
            ValidateMatchTimeout(RegexGeneratedHelpers.s_defaultTimeout);
            internalMatchTimeout = RegexGeneratedHelpers.s_defaultTimeout;
            factory = new RunnerFactory();
            capsize = 1;
        }

        internal static readonly NonNameCharRegex Instance = new NonNameCharRegex();

        /// <summary>Provides a factory for creating <see cref="RegexRunner"/> instances to be used by methods on <see cref="Regex"/>.</summary>
        private sealed class RunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by methods on <see cref="Regex"/>.</summary>
            protected override RegexRunner CreateInstance() => new Runner();

            private sealed class Runner : RegexRunner
            {
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    if (TryFindNextPossibleStartingPosition(inputSpan))
                    {
                        int pos = runtextpos;
                        int end = runtextpos = pos + 1;
                        Capture(0, pos, end);
                    }
                }

                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    if ((uint)pos < (uint)inputSpan.Length && inputSpan.Slice(pos).IndexOfAnyExcept(RegexGeneratedHelpers.s_ascii_20FF03FEFFFF87FEFFFF07) is >= 0 and int i)
                    {
                        pos += i;
                        runtextpos = pos;
                        return true;
                    }
                    else
                    {
                        runtextpos = inputSpan.Length;
                        return false;
                    }
                }
            }
        }
    }

    [GeneratedCode("System.Text.RegularExpressions.Generator", "8.0.14.7010")]
    internal static class RegexGeneratedHelpers
    {
        internal static readonly TimeSpan s_defaultTimeout = AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan timeout ? timeout : Regex.InfiniteMatchTimeout;
        internal static readonly bool s_hasTimeout = s_defaultTimeout != Regex.InfiniteMatchTimeout;
        internal static readonly SearchValues<char> s_ascii_20FF03FEFFFF87FEFFFF07 = SearchValues.Create("-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz");
        internal static readonly SearchValues<char> s_ascii_28FF03FEFFFF87FEFFFF07 = SearchValues.Create("+-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz");
    }
}
