/*
 * Turns a ViewState into pixels and into a list of clickable rectangles, both drawn from one table
 * of fixed rectangles in design units. Areas lists hit regions by id using the same state tests
 * that Paint uses to choose what to draw. HitTest returns the first region that contains a point.
 * MainForm calls both with a freshly built ViewState, so what is drawn and what can be clicked
 * stay in step. Every rectangle passes through Px and every font is sized in pixels by the same
 * Scale, so layout, text measuring and hit-testing agree at any scale. Paint draws back to front
 * and ends with the dialog overlay.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace CalteTo
{
    /// <summary>
    /// Paints a ViewState into the window and says where its clickable areas are. Everything is laid
    /// out in 980x560 design units and multiplied by the scale, so the same point is hit at any DPI.
    /// </summary>
    sealed class LauncherView
    {
        /// <summary>
        /// The design canvas. MainForm makes the client area these sizes times Scale, rounded, so
        /// at scale 1.5 the window is 1470x840 pixels.
        /// </summary>
        public const float DesignWidth = 980, DesignHeight = 560;

        /// <summary>The sign-in field, where the big button stands when signed in.</summary>
        public static readonly RectangleF FieldFrame = new RectangleF(600, 330, 340, 48);

        /// <summary>
        /// Several of these rectangles overlap, such as BigButton, SignInButton, Bar and
        /// CancelLink. Only the ones that fit the current state are drawn or listed, because Areas
        /// and Paint both choose by Working and SignIn.
        /// </summary>
        static readonly RectangleF BigButton = new RectangleF(600, 330, 340, 90);
        static readonly RectangleF SignInButton = new RectangleF(600, 412, 340, 56);
        static readonly RectangleF ResendLink = new RectangleF(600, 386, 170, 20);
        static readonly RectangleF BackLink = new RectangleF(770, 386, 170, 20);
        static readonly RectangleF Bar = new RectangleF(600, 350, 340, 14);
        static readonly RectangleF CancelLink = new RectangleF(860, 400, 80, 20);
        static readonly RectangleF AccountLine = new RectangleF(600, 444, 240, 20);
        static readonly RectangleF SignOutLink = new RectangleF(840, 444, 100, 20);
        static readonly RectangleF RepairLink = new RectangleF(840, 472, 100, 20);
        static readonly RectangleF NewsPanel = new RectangleF(40, 292, 500, 208);
        static readonly RectangleF DialogBox = new RectangleF(290, 160, 400, 230);
        static readonly RectangleF DialogYes = new RectangleF(314, 326, 170, 42);
        static readonly RectangleF DialogNo = new RectangleF(496, 326, 170, 42);

        /// <summary>
        /// Window pixels per design unit. MainForm passes screen DPI / 96 times the options scale,
        /// so 144 DPI at option scale 1 gives 1.5.
        /// </summary>
        public readonly float Scale;

        public LauncherView(float scale)
        {
            Scale = scale;
        }

        /// <summary>The areas a click can hit in this view, in window pixels. Only enabled ones are listed;
        /// while a question is open, only its two buttons.</summary>
        public List<HitArea> Areas(ViewState v)
        {
            // HitTest takes the first area that contains the point, so the order of this list
            // decides any overlap.
            var list = new List<HitArea>();
            // An open dialog returns early, so nothing under the overlay can be hit. This matches
            // PaintDialog covering the whole canvas.
            if (v.Dialog != null)
            {
                Add(list, "dlg-yes", DialogYes);
                Add(list, "dlg-no", DialogNo);
                return list;
            }
            // While work runs the main button is never clickable; only the cancel link can be, and
            // only when CanCancel is set.
            if (v.Working)
            {
                if (v.CanCancel) Add(list, "cancel", CancelLink);
            }
            else if (v.ButtonEnabled)
            {
                Add(list, "main", v.SignIn ? SignInButton : BigButton);
            }
            // Resend and back are clickable only while ButtonEnabled is set. Paint still draws
            // them, greyed, when it is off.
            if (v.SignIn && v.ButtonEnabled)
            {
                if (v.LinkResend != null) Add(list, "resend", ResendLink);
                if (v.LinkBack != null) Add(list, "back", BackLink);
            }
            if (v.AccountLine != null && v.CanSignOut) Add(list, "signout", SignOutLink);
            // Repair is listed by LinksEnabled alone.
            if (v.LinksEnabled) Add(list, "repair", RepairLink);
            return list;
        }

        void Add(List<HitArea> list, string id, RectangleF r)
        {
            // Bounds are kept in window pixels, so mouse coordinates can be tested against them
            // directly.
            list.Add(new HitArea { Id = id, Bounds = Px(r) });
        }

        public string HitTest(ViewState v, PointF p)
        {
            // The areas are rebuilt from v on every call. A miss returns null, which MainForm
            // treats as no hover and no press.
            foreach (HitArea a in Areas(v))
                if (a.Bounds.Contains(p)) return a.Id;
            return null;
        }

        public void Paint(Graphics g, ViewState v)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            // The whole canvas is refilled on every paint, so nothing from an earlier frame shows
            // through.
            Fill(g, Palette.Ink, new RectangleF(0, 0, DesignWidth, DesignHeight));
            Fill(g, Palette.Pink, new RectangleF(40, 36, 8, 52));
            Text(g, "GALVORA", 44, FontStyle.Bold, Palette.Yellow, new RectangleF(58, 28, 480, 64), StringAlignment.Near);
            Text(g, "FREEZE TAG ACROSS DIMENSIONS", 13, FontStyle.Bold, Palette.Muted, new RectangleF(60, 92, 480, 20), StringAlignment.Near);
            Fill(g, v.ServerColor, new RectangleF(600, 47, 8, 8));
            Text(g, v.ServerText, 13, FontStyle.Bold, v.ServerColor, new RectangleF(614, 40, 326, 22), StringAlignment.Near);

            Fill(g, Palette.Panel, NewsPanel);
            Text(g, v.NewsTitle, 18, FontStyle.Bold, Palette.Yellow, new RectangleF(60, 308, 460, 28), StringAlignment.Near);
            if (v.NewsLines != null)
            {
                var lines = new RectangleF(60, 344, 460, 146);
                // The clip is in pixels, so lines that run past the 146-unit box are cut off.
                // ResetClip afterwards keeps later drawing unclipped.
                g.SetClip(Px(lines));
                float y = lines.Y;
                using (Font f = Font(13, FontStyle.Regular))
                    foreach (string line in v.NewsLines)
                    {
                        float height = g.MeasureString(line, f, (int)(lines.Width * Scale)).Height / Scale;
                        Text(g, line, 13, FontStyle.Regular, Palette.Soft, new RectangleF(lines.X, y, lines.Width, height + 2), StringAlignment.Near);
                        y += height + 6;
                    }
                g.ResetClip();
            }

            // A long headline gets a smaller font rather than being cut.
            float headline = 28;
            // The headline is measured at 28 units, and the size is multiplied by the ratio of 330
            // units of pixels to the measured width, capped at 1 and never below 16. At scale 1, a
            // width of 495 px gives 18.7; a width of 660 px gives 14, which is raised to 16.
            if (v.Headline != null)
                using (Font f = Font(headline, FontStyle.Bold))
                    headline = Math.Max(16, headline * Math.Min(1, 330 * Scale / g.MeasureString(v.Headline, f).Width));
            Text(g, v.Headline, headline, FontStyle.Bold, v.HeadlineColor, new RectangleF(600, 196, 340, 40), StringAlignment.Near);
            Text(g, v.Sub, 14, FontStyle.Regular, v.SubIsError ? Palette.Pink : Palette.Soft, new RectangleF(600, 240, 340, 80), StringAlignment.Near);

            if (v.Working)
            {
                Fill(g, Palette.Slate, Bar);
                // Progress is a fraction of the bar, so 0.25 fills 85 of its 340 units. A negative
                // value draws the empty track only.
                if (v.Progress >= 0) Fill(g, Palette.Yellow, new RectangleF(Bar.X, Bar.Y, Bar.Width * (float)v.Progress, Bar.Height));
                Text(g, v.Percent, 14, FontStyle.Bold, Palette.Cream, new RectangleF(600, 326, 340, 20), StringAlignment.Far);
                Text(g, v.Detail, 13, FontStyle.Regular, Palette.Soft, new RectangleF(600, 372, 340, 22), StringAlignment.Near);
                if (v.CanCancel) Link(g, v, "cancel", "CANCEL", CancelLink, true);
            }
            else if (v.SignIn)
            {
                // The cream frame is painted under the TextBox, which has the same back colour, so
                // the two look like one field.
                Fill(g, Palette.Cream, FieldFrame);
                if (v.LinkResend != null) Link(g, v, "resend", v.LinkResend, ResendLink, v.ButtonEnabled);
                if (v.LinkBack != null) Link(g, v, "back", v.LinkBack, BackLink, v.ButtonEnabled);
                Button(g, v, SignInButton, 20);
            }
            else
            {
                Button(g, v, BigButton, 32);
            }

            if (v.AccountLine != null)
            {
                Text(g, v.AccountLine, 13, FontStyle.Bold, Palette.Muted, AccountLine, StringAlignment.Near);
                // Sign out and repair are drawn only together with the account line, greyed when
                // their flag is off.
                Link(g, v, "signout", "SIGN OUT", SignOutLink, v.CanSignOut);
                Link(g, v, "repair", "REPAIR", RepairLink, v.LinksEnabled);
            }

            Text(g, v.VersionLine, 11, FontStyle.Regular, Palette.Muted, new RectangleF(40, 514, 500, 16), StringAlignment.Near);
            Text(g, ViewBuilder.CosmeticLine, 11, FontStyle.Regular, Palette.Muted, new RectangleF(40, 532, 900, 16), StringAlignment.Near);

            // The dialog is drawn last so its overlay dims everything painted before it.
            if (v.Dialog != null) PaintDialog(g, v);
        }

        void PaintDialog(Graphics g, ViewState v)
        {
            // Alpha 200 out of 255 leaves the launcher faintly visible under the dialog.
            Fill(g, Color.FromArgb(200, Palette.Ink), new RectangleF(0, 0, DesignWidth, DesignHeight));
            Fill(g, Palette.Panel, DialogBox);
            Fill(g, Palette.Yellow, new RectangleF(DialogBox.X, DialogBox.Y, DialogBox.Width, 6));
            Text(g, v.Dialog.Title, 22, FontStyle.Bold, Palette.Cream, new RectangleF(314, 184, 352, 32), StringAlignment.Near);
            Text(g, v.Dialog.Message, 14, FontStyle.Regular, Palette.Soft, new RectangleF(314, 222, 352, 96), StringAlignment.Near);
            Plate(g, v, "dlg-yes", DialogYes, Palette.Yellow, Palette.Ink, v.Dialog.YesText, 16);
            Plate(g, v, "dlg-no", DialogNo, Palette.Slate, Palette.Cream, v.Dialog.NoText, 16);
        }

        void Button(Graphics g, ViewState v, RectangleF r, float size)
        {
            Color back = v.ButtonEnabled ? Palette.Yellow : Palette.Slate;
            Color ink = v.ButtonEnabled ? Palette.Ink : Palette.Muted;
            Plate(g, v, "main", r, back, ink, v.ButtonText, size);
            // The tag sits in the bottom 24 units of the button, right-aligned 14 units in from
            // its right edge, in the same ink as the label.
            if (v.ButtonTag != null)
                Text(g, v.ButtonTag, 13, FontStyle.Bold, ink, new RectangleF(r.X, r.Bottom - 24, r.Width - 14, 18), StringAlignment.Far);
        }

        /// <summary>A filled button: lighter under the mouse, darker while pressed.</summary>
        void Plate(Graphics g, ViewState v, string id, RectangleF r, Color back, Color ink, string text, float size)
        {
            // Pressed takes priority over hover. A fifth of the way toward Ink darkens the plate;
            // toward Cream lightens it.
            if (v.PressedId == id) back = Mix(back, Palette.Ink, 0.2f);
            else if (v.HoverId == id) back = Mix(back, Palette.Cream, 0.2f);
            Fill(g, back, r);
            using (Font f = Font(size, FontStyle.Bold))
            using (Brush b = new SolidBrush(ink))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                if (text != null) g.DrawString(text, f, b, Px(r), sf);
        }

        void Link(Graphics g, ViewState v, string id, string text, RectangleF r, bool enabled)
        {
            // A disabled link is Slate even under the mouse. An enabled one is Cream when hovered,
            // otherwise Cyan.
            Color c = !enabled ? Palette.Slate : v.HoverId == id ? Palette.Cream : Palette.Cyan;
            // Links right of x 700 (back, cancel, sign out, repair) align to the right edge of
            // their box; resend at 600 aligns left.
            Text(g, text, 13, FontStyle.Bold, c, r, r.X > 700 ? StringAlignment.Far : StringAlignment.Near);
        }

        static Color Mix(Color a, Color b, float t)
        {
            // Linear blend per channel, with the result fully opaque. For example, red 200 mixed
            // toward 0 at t = 0.2 gives 160.
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>Design units to window pixels. Text is drawn in pixels too, so it is laid out as it is measured.</summary>
        RectangleF Px(RectangleF r)
        {
            return new RectangleF(r.X * Scale, r.Y * Scale, r.Width * Scale, r.Height * Scale);
        }

        void Fill(Graphics g, Color c, RectangleF r)
        {
            using (Brush b = new SolidBrush(c)) g.FillRectangle(b, Px(r));
        }

        void Text(Graphics g, string text, float size, FontStyle style, Color c, RectangleF r, StringAlignment align)
        {
            // Null or empty text draws nothing, so callers can pass optional ViewState strings
            // unchecked.
            if (string.IsNullOrEmpty(text)) return;
            using (Font f = Font(size, style))
            using (Brush b = new SolidBrush(c))
            using (var sf = new StringFormat { Alignment = align, Trimming = StringTrimming.EllipsisWord })
                g.DrawString(text, f, b, Px(r), sf);
        }

        /// <summary>The launcher's text font, size given in design units.</summary>
        Font Font(float size, FontStyle style)
        {
            // The size is in pixels, design size times Scale, so text grows with the layout rather
            // than with the Graphics DPI.
            return new Font("Segoe UI", size * Scale, style, GraphicsUnit.Pixel);
        }
    }
}
