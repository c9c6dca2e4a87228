/*
 * Holds per-pair auto-brace settings: start and stop characters, escape characters, caret padding
 * and whether nesting is allowed, collected in an ordered list. Each ShouldSerialize method
 * reports whether its property differs from its initial value, which the component model uses to
 * decide what a designer persists.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace DaxscillaEditor.Designer
{
    public class AutoBraceCharConfiguration
    {
        public char StartChar { get; set; }

        /// <summary>
        /// Unset chars are '\0', so a pair left at its default is not persisted.
        /// </summary>
        private bool ShouldSerializeStartChar()
        {
            return StartChar != default;
        }

        public char StopChar { get; set; }

        private bool ShouldSerializeStopChar()
        {
            return StopChar != default;
        }

        public char[] EscapeChars { get; set; } = new char[0];

        private bool ShouldSerializeEscapeChars()
        {
            return EscapeChars.Length != 0;
        }

        [Description("The number of blanks to append to the left of the caret, after inserting an auto brace.")]
        public int PaddingLeft { get; set; } = 0;

        private bool ShouldSerializePaddingLeft()
        {
            return PaddingLeft != 0;
        }

        [Description("The number of blanks to append to the right of the caret, after inserting an auto brace.")]
        public int PaddingRight { get; set; } = 0;

        private bool ShouldSerializePaddingRight()
        {
            return PaddingRight != 0;
        }

        [Description("If set to false, auto brace will be disabled when the caret is inside this pair of braces. This is typically the desired behavior for single or double quotes.")]
        public bool NestedBracing { get; set; } = true;

        /// <summary>
        /// The test is inverted because true is the initial value, so only false is persisted.
        /// </summary>
        private bool ShouldSerializeNestedBracing()
        {
            return !NestedBracing;
        }

        /// <summary>
        /// Shows the pair as start and stop separated by a space, e.g. "( )".
        /// </summary>
        public override string ToString()
        {
            return $"{StartChar} {StopChar}";
        }
    }

    public class AutoBraceConfiguration : List<AutoBraceCharConfiguration>
    {
    }
}
