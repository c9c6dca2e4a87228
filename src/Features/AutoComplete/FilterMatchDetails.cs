/*
 * Records how the filter matched a completion entry and splits the entry's text into highlighted
 * and plain pieces for drawing. A Range1Start below zero means hidden. A Range2Start of -1 on a
 * visible value selects letter mode, where either word-initial letters or each filter letter in
 * turn is highlighted; otherwise up to two explicit ranges are highlighted. SplitText reports
 * pieces in text order through a callback whose bool is true for highlighted pieces.
 */
namespace DaxscillaEditor.Features.AutoComplete
{
    using System;

    public struct FilterMatchDetails
    {
        public int Range1Start;
        public int Range1Length;
        public int Range2Start;
        public int Range2Length;

        /// <summary>
        /// All zeros: visible, since Range1Start is 0, but with no range, so SplitText reports the
        /// whole text as one plain piece.
        /// </summary>
        public static FilterMatchDetails Visible { get; } = new FilterMatchDetails
        {
            Range1Start = 0,
            Range1Length = 0,
            Range2Start = 0,
            Range2Length = 0
        };

        public static FilterMatchDetails Hidden { get; } = new FilterMatchDetails
        {
            Range1Start = -1,
            Range1Length = 0,
            Range2Start = -1,
            Range2Length = 0
        };

        /// <summary>
        /// Range2Start -1 marks letter mode; startOfWordOnly is stored as Range1Length 1, which
        /// IsLetterHighlightFirstLettersOnly reads back.
        /// </summary>
        public static FilterMatchDetails LetterHighlight(int firstHitIndex, bool startOfWordOnly)
        {
            return new FilterMatchDetails
            {
                Range1Start = firstHitIndex,
                Range1Length = startOfWordOnly ? 1 : 0,
                Range2Start = -1,
                Range2Length = 0
            };
        }

        public bool IsVisible
        {
            get
            {
                return this.Range1Start >= 0;
            }
        }

        public bool IsLetterHighlight
        {
            get
            {
                return this.IsVisible && this.Range2Start == -1;
            }
        }

        /// <summary>
        /// Checks only Range1Length, so it is meaningful only together with IsLetterHighlight.
        /// </summary>
        public bool IsLetterHighlightFirstLettersOnly
        {
            get
            {
                return this.Range1Length == 1;
            }
        }

        public int LetterHighlightFirstHit
        {
            get
            {
                return this.Range1Start;
            }
        }

        public bool HasRange1
        {
            get
            {
                return this.Range1Length > 0;
            }
        }

        public bool HasRange2
        {
            get
            {
                return this.Range2Length > 0;
            }
        }

        /// <summary>
        /// Range2Start 0 keeps this value in range mode rather than letter mode.
        /// </summary>
        public FilterMatchDetails(int range1Start, int range1Length)
        {
            this.Range1Start = range1Start;
            this.Range1Length = range1Length;
            this.Range2Start = 0;
            this.Range2Length = 0;
        }

        public FilterMatchDetails(int range1Start, int range1Length, int range2Start, int range2Length)
        {
            this.Range1Start = range1Start;
            this.Range1Length = range1Length;
            this.Range2Start = range2Start;
            this.Range2Length = range2Length;
        }

        public void SplitText(string text, string filterText, Action<string, bool> splitCallback)
        {
            if (this.IsLetterHighlight)
            {
                // Split-highlight the text based on letters

                int nextIndex = 0;

                // Example: text 'ALL EXCEPT' with filter 'AE' gives 'A' (hit), 'LL ' (plain), 'E'
                // (hit), then 'XCEPT' (plain); matching stops once every filter char is used.
                // filterText must be non-empty here, since filterText[0] is read for the first
                // char of a non-empty text.
                if (this.IsLetterHighlightFirstLettersOnly)
                {
                    // Just highlight the first letter of each word

                    int start = 0;
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (char.ToUpperInvariant(text[i]) == char.ToUpperInvariant(filterText[nextIndex]))
                        {
                            if (i == 0 || !char.IsLetter(text[i - 1]))
                            {
                                if (i - start > 0)
                                {
                                    splitCallback(text.Substring(start, i - start), false);
                                }
                                splitCallback(text.Substring(i, 1), true);
                                nextIndex++;

                                start = i + 1;

                                if (nextIndex >= filterText.Length)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    if (start < text.Length)
                    {
                        splitCallback(text.Substring(start, text.Length - start), false);
                    }
                }
                else
                {
                    // Each letter in the filter is highlighted in text

                    foreach (char filterChar in filterText)
                    {
                        // A filter char that is not found (-1) emits nothing and leaves nextIndex
                        // unchanged, so the next filter char is searched from the same spot.
                        // Example: 'CALCULATE' with 'clt' gives 'C' hit, 'A', 'L' hit, 'CULA', 'T'
                        // hit, then 'E'.
                        var next = text.IndexOf(filterChar.ToString(), nextIndex, StringComparison.OrdinalIgnoreCase);

                        if (next > nextIndex)
                        {
                            splitCallback(text.Substring(nextIndex, next - nextIndex), false);
                        }
                        if (next >= nextIndex)
                        {
                            splitCallback(text.Substring(next, 1), true);
                            nextIndex = next + 1;
                        }
                    }
                    // The tail is always reported, as an empty string when the last match ended
                    // the text.
                    splitCallback(text.Substring(nextIndex, text.Length - nextIndex), false);
                }
            }
            else
            {
                // Normal (full) range highlight

                if (this.HasRange1)
                {
                    // Range2 must start at or after the end of Range1, or the middle Substring
                    // length is negative and throws. Example: 'SUMMARIZE' with (0,3) and (5,2)
                    // gives '', 'SUM', 'MA', 'RI', 'ZE', and empty pieces are passed on too.
                    if (this.HasRange2)
                    {
                        // Text is split into 2 highlight ranges

                        // Not hit
                        splitCallback(text.Substring(0, this.Range1Start), false);

                        // Hit
                        splitCallback(text.Substring(this.Range1Start, this.Range1Length), true);

                        // Not hit
                        splitCallback(text.Substring(this.Range1Start + this.Range1Length, this.Range2Start - this.Range1Start - this.Range1Length), false);

                        // Hit
                        splitCallback(text.Substring(this.Range2Start, this.Range2Length), true);

                        // Not hit
                        splitCallback(text.Substring(this.Range2Start + this.Range2Length), false);
                            }
                    else
                    {
                        // Single highlight

                        // Not hit
                        splitCallback(text.Substring(0, this.Range1Start), false);

                        // Hit
                        splitCallback(text.Substring(this.Range1Start, this.Range1Length), true);

                        // Not hit
                        splitCallback(text.Substring(this.Range1Start + this.Range1Length), false);
                    }
                }
                else
                {
                    splitCallback(text, false);
                }
            }
        }
    }
}
