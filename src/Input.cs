/*
 * Holds the window's shared pieces that carry no behaviour. These are a fixed colour palette, a
 * helper that reads resources embedded in the executing assembly, and plain data holders:
 * clickable areas, a dialog's texts, the raw state the painter may see (Model with SignInModel),
 * and ViewState, which carries text, colours and flags ready to draw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace CalteTo
{
    static class Palette
    {
        /// <summary>
        /// FromArgb with three components gives fully opaque colours, so none of these blend with
        /// what lies beneath.
        /// </summary>
        public static readonly Color Ink = Color.FromArgb(0x0B, 0x0B, 0x12);
        public static readonly Color Panel = Color.FromArgb(0x1A, 0x1C, 0x2B);
        public static readonly Color Slate = Color.FromArgb(0x29, 0x2B, 0x3D);
        public static readonly Color Cream = Color.FromArgb(0xFA, 0xF5, 0xE6);
        public static readonly Color Yellow = Color.FromArgb(0xFF, 0xD4, 0x0D);
        public static readonly Color Pink = Color.FromArgb(0xFF, 0x1A, 0x6B);
        public static readonly Color Cyan = Color.FromArgb(0x14, 0xD1, 0xF5);
        public static readonly Color Lime = Color.FromArgb(0x73, 0xFF, 0x33);
        public static readonly Color Orange = Color.FromArgb(0xFF, 0x6B, 0x0F);
        public static readonly Color Soft = Color.FromArgb(0xCD, 0xCA, 0xC4);
        public static readonly Color Muted = Color.FromArgb(0x8B, 0x8D, 0xA6);
    }

    static class Res
    {
        /// <summary>
        /// Throws FileNotFoundException rather than returning null when the name is not embedded;
        /// the caller owns and must dispose the returned stream.
        /// </summary>
        public static Stream Open(string name)
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (s == null) throw new FileNotFoundException("Embedded resource missing: " + name);
            return s;
        }

        /// <summary>
        /// Reads the whole resource into memory and closes the resource stream, so nothing is left
        /// for the caller to dispose.
        /// </summary>
        public static byte[] Bytes(string name)
        {
            using (Stream s = Open(name))
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }

    /// <summary>One clickable area of the window, in window coordinates.</summary>
    sealed class HitArea
    {
        public string Id;
        public RectangleF Bounds;
    }

    sealed class DialogView
    {
        public string Title;
        public string Message;
        public string YesText;
        public string NoText;
    }

    /// <summary>Everything the UI is allowed to know, bundled so the painter cannot reach into the updater.</summary>
    sealed class Model
    {
        public bool Checking;
        public LatestInfo Latest;
        public bool StatusKnown;
        public ServerStatus Status;
        public string Installed;
        public SignInModel SignIn = new SignInModel();
        public bool Working;
        public ProgressInfo Progress;
        public string NoteHeadline;
        public string NoteText;
        public bool NoteIsError;
        public NewsInfo News;
        public DialogView Dialog;
        public string HoverId;
        public string PressedId;
        /// <summary>An account is signed in on this computer, and which one's name to show (null: not shown).</summary>
        public bool SignedIn;
        public string AccountName;
        /// <summary>Asking the service which account this is.</summary>
        public bool AccountChecking;
        public PatchEstimate Patch;
    }

    sealed class SignInModel
    {
        public SignInStep Step;
        public string Message;
        public bool MessageIsError;
        /// <summary>A placeholder shown in the code box.</summary>
        public string Sample;
        public bool Busy;
    }

    /// <summary>
    /// Unlike Model, which holds updater types such as LatestInfo and ProgressInfo, this holds only
    /// strings, colours, numbers and flags for the painter.
    /// </summary>
    sealed class ViewState
    {
        public string ServerText;
        public Color ServerColor;
        public string Headline;
        public Color HeadlineColor;
        public string Sub;
        public bool SubIsError;
        public string ButtonText;
        public string ButtonTag;
        public bool ButtonEnabled;
        public bool Working;
        public double Progress;
        public string Percent;
        public string Detail;
        public bool CanCancel;
        public bool LinksEnabled;
        public string NewsTitle;
        public List<string> NewsLines;
        public string VersionLine;
        public DialogView Dialog;
        public string HoverId;
        public string PressedId;
        public bool SignIn;
        public SignInStep SignInStep;
        public string FieldSample;
        public string LinkResend;
        public string LinkBack;
        /// <summary>The account shown under the play button, or null to show nothing.</summary>
        public string AccountLine;
        public bool CanSignOut;
    }
}
