#nullable enable warnings
#pragma warning restore

namespace System.Text.RegularExpressions.Generated
{
    using System;
    using System.CodeDom.Compiler;
    using System.Text.RegularExpressions;

    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class YearMonthRegex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly YearMonthRegex Instance = new YearMonthRegex();

        /// <summary>Initializes the instance.</summary>
        private YearMonthRegex()
        {
            pattern = "^\\d{4}-\\d{2}$";
            roptions = System.Text.RegularExpressions.RegexOptions.None;
            Regex.ValidateMatchTimeout(RegexTimeouts.s_defaultTimeout);
            this.internalMatchTimeout = RegexTimeouts.s_defaultTimeout;
            base.capsize = 1;

            // Set up the function to create the RegexRunner instance.
            factory = new RunnerFactory();
        }

        private sealed class RunnerFactory : RegexRunnerFactory
        {
            protected override RegexRunner CreateInstance() => new Runner();

            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class Runner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    if (TryFindNextPossibleStartingPosition(inputSpan))
                    {
                        if (!TryMatchAtCurrentPosition(inputSpan))
                        {
                            base.runtextpos = inputSpan.Length;
                        }
                    }
                }

                /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextpos for the next location a match could possibly start.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a possible match was found; false if no more matches are possible.</returns>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = base.runtextpos;

                    if (pos <= inputSpan.Length - 7 && // minimum required length
                            pos == 0)
                    {
                        return true; // We are right at the beginning
                    }

                    // No match found.
                    base.runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Determine whether <paramref name="inputSpan"/> at base.runtextpos is a match for the regular expression.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if the regular expression matches at the current position; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = base.runtextpos;
                    int matchStart = pos;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    // Anchor: ^
                    if (pos != 0)
                    {
                        return false;
                    }

                    // Match '\d{4}'
                    {
                        if ((uint)slice.Length < 7u ||
                            !char.IsDigit(slice[0]) ||
                            !char.IsDigit(slice[1]) ||
                            !char.IsDigit(slice[2]) ||
                            !char.IsDigit(slice[3]))
                        {
                            return false; // Match Fail
                        }
                    }

                    // Match '-'
                    if (slice[4] != '-')
                    {
                        return false; // Match Fail
                    }

                    // Match '\d{2}'
                    {
                        if ((uint)slice.Length < 7u ||
                            !char.IsDigit(slice[5]) ||
                            !char.IsDigit(slice[6]))
                        {
                            return false; // Match Fail
                        }
                    }

                    // Match: $ (end, or a final newline)
                    if (8 < slice.Length ||
                            (7 < slice.Length && slice[7] != '\n'))
                    {
                        return false;
                    }

                    pos += 7;
                    base.runtextpos = pos;

                    // Success. Transfer the capture to the RegexRunner instance.
                    Capture(0, matchStart, pos);
                    return true;
                }
            }
        }
    }
}
namespace System.Text.RegularExpressions.Generated
{
    using System;
    using System.CodeDom.Compiler;
    using System.Text.RegularExpressions;

    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal static class RegexTimeouts
    {
        /// <summary>The cached timeout determined for the pattern.</summary>
        internal static readonly TimeSpan s_defaultTimeout = AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan timeout ? timeout : Regex.InfiniteMatchTimeout;

        /// <summary>Whether the cached timeout is non-infinite.</summary>
        internal static readonly bool s_hasTimeout = s_defaultTimeout != Regex.InfiniteMatchTimeout;
    }
}
