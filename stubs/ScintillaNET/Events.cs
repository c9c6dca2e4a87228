// Stand-in for the ScintillaNET editor control (the real one needs a Windows-only native DLL),
// written from its callers: the enums and event-argument classes they use.
using System;
using System.Windows.Forms;

namespace ScintillaNET
{
    [Flags]
    public enum UpdateChange
    {
        Content = 1,
        Selection = 2,
        VScroll = 4,
        HScroll = 8
    }

    /// <summary>User for every edit except those made by Undo and Redo, as in Scintilla.</summary>
    public enum ModificationSource
    {
        User,
        Undo,
        Redo
    }

    public enum MultiPaste
    {
        Once,
        Each
    }

    public enum Lexer
    {
        Container,
        Null
    }

    [Flags]
    public enum VirtualSpace
    {
        None = 0,
        RectangularSelection = 1,
        UserAccessible = 2
    }

    public enum IndentView
    {
        None,
        Real,
        LookForward,
        LookBoth
    }

    public enum FoldDisplayText
    {
        Hidden,
        Standard,
        Boxed
    }

    [Flags]
    public enum FoldLevelFlags
    {
        None = 0,
        White = 0x1000,
        Header = 0x2000
    }

    public enum IndicatorStyle
    {
        Plain,
        Squiggle,
        TT,
        Diagonal,
        Strike,
        Hidden,
        Box,
        RoundBox,
        StraightBox,
        Dash,
        Dots,
        SquiggleLow,
        DotBox,
        FullBox = 16
    }

    public enum MarginType
    {
        Symbol,
        Number
    }

    public class HotspotClickEventArgs : EventArgs
    {
        public HotspotClickEventArgs(Keys modifiers, int position)
        {
            Modifiers = modifiers;
            Position = position;
        }

        public Keys Modifiers { get; }
        public int Position { get; }
    }

    public class MarginClickEventArgs : EventArgs
    {
        public MarginClickEventArgs(Keys modifiers, int position, int margin)
        {
            Modifiers = modifiers;
            Position = position;
            Margin = margin;
        }

        public Keys Modifiers { get; }
        /// <summary>Start of the clicked line.</summary>
        public int Position { get; }
        public int Margin { get; }
    }

    /// <summary>Raised before every insertion; a handler may change <see cref="Text"/> or empty it to cancel.</summary>
    public class InsertCheckEventArgs : EventArgs
    {
        public InsertCheckEventArgs(int position, string text)
        {
            Position = position;
            Text = text;
        }

        public int Position { get; }
        public string Text { get; set; }
    }

    public class CharAddedEventArgs : EventArgs
    {
        public CharAddedEventArgs(int ch)
        {
            Char = ch;
        }

        public int Char { get; }
    }

    public class BeforeModificationEventArgs : EventArgs
    {
        private readonly string text;

        public BeforeModificationEventArgs(ModificationSource source, int position, string text)
        {
            Source = source;
            Position = position;
            this.text = text;
        }

        public ModificationSource Source { get; }
        public int Position { get; }
        /// <summary>Null unless <see cref="Source"/> is User.</summary>
        public virtual string Text => Source == ModificationSource.User ? text : null;
        protected string AnyText => text;
    }

    public class ModificationEventArgs : BeforeModificationEventArgs
    {
        public ModificationEventArgs(ModificationSource source, int position, string text, int linesAdded)
            : base(source, position, text)
        {
            LinesAdded = linesAdded;
        }

        /// <summary>Always set.</summary>
        public override string Text => AnyText;
        /// <summary>Negative for a deletion that removed lines.</summary>
        public int LinesAdded { get; }
    }

    public class UpdateUIEventArgs : EventArgs
    {
        public UpdateUIEventArgs(UpdateChange change)
        {
            Change = change;
        }

        public UpdateChange Change { get; }
    }

    public class StyleNeededEventArgs : EventArgs
    {
        /// <summary>The position is taken as a character position, clamped to the text.</summary>
        public StyleNeededEventArgs(Scintilla scintilla, int bytePosition)
        {
            Position = Math.Max(0, Math.Min(bytePosition, scintilla.TextLength));
        }

        /// <summary>End of the text to style.</summary>
        public int Position { get; }
    }
}
