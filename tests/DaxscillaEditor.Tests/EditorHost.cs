using System;
using System.Diagnostics;
using System.Windows.Forms;
using DaxscillaEditor;
using Xunit;

// Windows Forms under Mono is not safe across threads: the editor tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaxscillaEditor.Tests
{
    /// <summary>
    /// The editor as the example hosts it, with keys delivered the way Windows Forms delivers them:
    /// ProcessCmdKey, KeyDown, then KeyPress for a character.
    /// </summary>
    public class TestEditor : Daxscilla
    {
        public void Press(Keys keys, char c = '\0')
        {
            var msg = new Message();
            if (ProcessCmdKey(ref msg, keys))
                return;
            var down = new KeyEventArgs(keys);
            OnKeyDown(down);
            if (c != '\0' && !down.SuppressKeyPress)
                OnKeyPress(new KeyPressEventArgs(c));
            Application.DoEvents();
        }

        public void Type(string text)
        {
            foreach (var c in text)
            {
                if (c == '\n')
                    Press(Keys.Enter);
                else
                    Press(char.IsLetterOrDigit(c) ? (Keys)char.ToUpperInvariant(c) : c == ' ' ? Keys.Space : Keys.None, c);
            }
        }

        /// <summary>Parses now and pumps messages until the background parse has been applied.</summary>
        public void WaitForParse()
        {
            var done = false;
            EventHandler<EventArgs> handler = (s, e) => done = true;
            ParsingComplete += handler;
            // A parse that already finished has set ParsingCompleted; its results may still wait
            // in the message queue, which one more pump applies.
            var wasComplete = ParseInfo.ParsingCompleted;
            ParseNow();
            Pump(() => done || wasComplete && ParseInfo.ParsingCompleted || !ParsingEnabled);
            Application.DoEvents();
            ParsingComplete -= handler;
        }

        public static void Pump(Func<bool> until, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!until() && watch.ElapsedMilliseconds < milliseconds)
                Application.DoEvents();
        }
    }

    /// <summary>A shown form holding the editor over the example's model.</summary>
    public sealed class EditorHost : IDisposable
    {
        public Form Form { get; } = new Form { Width = 800, Height = 400 };
        public TestEditor Editor { get; } = new TestEditor { Dock = DockStyle.Fill, Model = DaxscillaDemo.Program.BuildModel() };

        public EditorHost(string text = "")
        {
            Editor.ApplyStyle(ScintillaTheme.DefaultLight);
            Form.Controls.Add(Editor);
            Form.Show();
            Editor.Text = text;
            Editor.Position = text.Length;
            Application.DoEvents();
        }

        public void Dispose() => Form.Dispose();
    }
}
