/*
 * Turns command-line arguments into launcher settings. Each flag name is matched in any letter
 * case, and value flags take the argument that follows them. Unknown arguments are ignored. A
 * repeated flag overwrites the earlier value.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace CalteTo
{
    sealed class Options
    {
        public string State = "play";
        public string Screenshot;
        public float Scale = 1.0f;
        public string Hover;

        public bool SelfTest;
        public string Source;
        public string Data;
        public string Service;
        public bool Check, Cleanup, Update, SelfUpdateTest;
        public string AsVersion;

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (var i = 0; i < args.Length; i++)
            {
                // Only the flag is lower-cased for matching, and values keep their case except
                // --state.
                var a = args[i].ToLowerInvariant();
                Func<string, bool> has = f => f == a;
                // This is null for the last argument, so a value flag given last fails its test
                // and is ignored.
                var next = i + 1 < args.Length ? args[i + 1] : null;
                if (has("--selftest")) o.SelfTest = true;
                else if (has("--check")) o.Check = true;
                else if (has("--cleanup")) o.Cleanup = true;
                else if (has("--update")) o.Update = true;
                else if (has("--self-update-test")) o.SelfUpdateTest = true;
                else if (has("--as-version") && next != null) { o.AsVersion = next; i++; }
                else if (has("--screenshot") && next != null) { o.Screenshot = next; i++; }
                else if (has("--state") && next != null) { o.State = next.ToLowerInvariant(); i++; }
                else if (has("--hover") && next != null) { o.Hover = next; i++; }
                else if (has("--source") && next != null) { o.Source = next; i++; }
                else if (has("--data") && next != null) { o.Data = next; i++; }
                else if (has("--service") && next != null) { o.Service = next; i++; }
                else if (has("--scale") && next != null)
                {
                    float s;
                    // The scale is clamped to 0.5–4, so "8" gives 4. Unparsable text leaves 1.0,
                    // but the value is still consumed by i++ below.
                    if (float.TryParse(next, NumberStyles.Float, CultureInfo.InvariantCulture, out s))
                        o.Scale = Math.Max(0.5f, Math.Min(4f, s));
                    i++;
                }
            }
            return o;
        }
    }
}
