// Stand-in for Grasshopper (not the real library): canvas, attributes and capsules. Plain: boxes
// laid out and drawn with System.Drawing, mouse events answered as ignored unless overridden.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes Parent { get; }
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        bool Selected { get; set; }
        PointF InputGrip { get; }
        PointF OutputGrip { get; }
        void ExpireLayout();
        void PerformLayout();
        void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel);
    }

    public static class GH_FontServer
    {
        public static Font Standard { get; } = new Font(FontFamily.GenericSansSerif, 8f);
        public static Font Small { get; } = new Font(FontFamily.GenericSansSerif, 7f);
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public abstract class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        private bool _layoutExpired = true;

        protected GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public virtual IGH_Attributes Parent => null;
        public RectangleF Bounds { get; set; }
        public PointF Pivot { get; set; }
        public bool Selected { get; set; }
        public virtual PointF InputGrip => new PointF(Bounds.Left, (Bounds.Top + Bounds.Bottom) / 2);
        public virtual PointF OutputGrip => new PointF(Bounds.Right, (Bounds.Top + Bounds.Bottom) / 2);

        public void ExpireLayout() => _layoutExpired = true;

        public void PerformLayout()
        {
            Layout();
            _layoutExpired = false;
        }

        /// <summary>
        /// In this stub, every attributes class that does not override Layout gets a fixed 50 by 20
        /// box with its top-left corner at the pivot, whatever the nickname. In Grasshopper, a
        /// floating parameter's box grows with its text.
        /// </summary>
        protected virtual void Layout() => Bounds = new RectangleF(Pivot, new SizeF(50, 20));

        public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel)
        {
            if (_layoutExpired) PerformLayout();
            using (var g = canvas.CreateGraphics()) Render(canvas, g, channel);
        }

        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) return;
            using (var capsule = GH_Capsule.CreateTextCapsule(Bounds, Bounds, GH_Palette.Normal, Owner.NickName))
                capsule.Render(graphics, Selected, false, false);
        }

        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual void SetupTooltip(PointF point, GH_TooltipDisplayEventArgs e) { e.Title = Owner.Name; e.Text = Owner.Description; }
    }

    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param owner) : base(owner) { }
    }

    public class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        private readonly IGH_Attributes _parent;
        public GH_LinkedParamAttributes(IGH_Param owner, IGH_Attributes parent) : base(owner) { _parent = parent; }
        public override IGH_Attributes Parent => _parent;
    }

    /// <summary>The component box: inputs down the left, outputs down the right, the body between.</summary>
    public class GH_ComponentAttributes : GH_Attributes<GH_Component>
    {
        /// <summary>
        /// Parameter boxes here are always 50 wide and the body 24 wide, whatever the nicknames. In
        /// Grasshopper, the widths follow the longest nickname on each side. For example, three
        /// inputs and one output give a body 60 high, and each input is 20 high.
        /// </summary>
        private const float ParamW = 50, ParamH = 20, BodyW = 24;
        protected RectangleF m_innerBounds;

        public GH_ComponentAttributes(GH_Component owner) : base(owner) { }

        protected override void Layout()
        {
            m_innerBounds = LayoutComponentBox(Owner);
            LayoutInputParams(Owner, m_innerBounds);
            LayoutOutputParams(Owner, m_innerBounds);
            Bounds = LayoutBounds(Owner, m_innerBounds);
        }

        public static RectangleF LayoutComponentBox(GH_Component owner)
        {
            var pivot = owner.Attributes.Pivot;
            float h = Math.Max(1, Math.Max(owner.Params.Input.Count, owner.Params.Output.Count)) * ParamH;
            return new RectangleF(pivot.X - BodyW / 2, pivot.Y - h / 2, BodyW, h);
        }

        public static void LayoutInputParams(GH_Component owner, RectangleF componentBox) =>
            Stack(owner.Params.Input.Select(p => p.Attributes).ToArray(), componentBox.Left - ParamW, componentBox);

        public static void LayoutOutputParams(GH_Component owner, RectangleF componentBox) =>
            Stack(owner.Params.Output.Select(p => p.Attributes).ToArray(), componentBox.Right, componentBox);

        private static void Stack(IGH_Attributes[] attributes, float x, RectangleF box)
        {
            float h = attributes.Length == 0 ? 0 : box.Height / attributes.Length;
            for (int i = 0; i < attributes.Length; i++) attributes[i].Bounds = new RectangleF(x, box.Top + i * h, ParamW, h);
        }

        public static RectangleF LayoutBounds(GH_Component owner, RectangleF bounds)
        {
            foreach (var p in owner.Params.Input.Concat(owner.Params.Output)) bounds = RectangleF.Union(bounds, p.Attributes.Bounds);
            return bounds;
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) return;
            using (var capsule = GH_Capsule.CreateCapsule(Bounds, GH_CapsuleRenderEngine.GetImpliedPalette(Owner)))
                capsule.Render(graphics, Selected, Owner.Locked, Owner.Hidden);
            foreach (var p in Owner.Params.Input.Concat(Owner.Params.Output))
                graphics.DrawString(p.NickName, GH_FontServer.Small, Brushes.Black, p.Attributes.Bounds);
            graphics.DrawString(Owner.NickName, GH_FontServer.Standard, Brushes.Black, m_innerBounds);
        }
    }
}

namespace Grasshopper.GUI
{
    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(MouseButtons button, PointF canvasLocation) { Button = button; CanvasLocation = canvasLocation; }
        public MouseButtons Button { get; }
        public PointF CanvasLocation { get; }
    }

    public class GH_TooltipDisplayEventArgs : EventArgs
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
    }
}

namespace Grasshopper.GUI.Canvas
{
    using Grasshopper.Kernel;

    public enum GH_CanvasChannel { Groups, Wires, Objects, Overlay }
    public enum GH_Palette { Normal, Hidden, Locked, Warning, Error, Black, White, Grey, Pink, Brown, Blue, Transparent }

    /// <summary>A control showing canvas coordinates scaled by the zoom.</summary>
    public class GH_Canvas : Control
    {
        public GH_Viewport Viewport { get; } = new GH_Viewport();
    }

    public class GH_Viewport
    {
        public float Zoom { get; set; } = 1f;
        public PointF Tx { get; set; }
        public PointF ProjectPoint(PointF point) => new PointF(point.X * Zoom + Tx.X, point.Y * Zoom + Tx.Y);
    }

    public static class GH_CapsuleRenderEngine
    {
        /// <summary>
        /// In this stub only Locked, Error, Warning and Normal come back, so a component with its
        /// preview hidden still draws in the normal colour. Grasshopper gives it the Hidden
        /// palette.
        /// </summary>
        public static GH_Palette GetImpliedPalette(GH_ActiveObject obj)
        {
            if (obj.Locked) return GH_Palette.Locked;
            switch (obj.RuntimeMessageLevel)
            {
                case GH_RuntimeMessageLevel.Error: return GH_Palette.Error;
                case GH_RuntimeMessageLevel.Warning: return GH_Palette.Warning;
                default: return GH_Palette.Normal;
            }
        }
    }

    /// <summary>A rounded box filled in its palette's colour, with optional text and grips.</summary>
    public sealed class GH_Capsule : IDisposable
    {
        private readonly RectangleF _box, _textBox;
        private readonly GH_Palette _palette;
        private readonly string _text;
        private readonly System.Collections.Generic.List<float> _outGrips = new System.Collections.Generic.List<float>();

        private GH_Capsule(RectangleF box, RectangleF textBox, GH_Palette palette, string text)
        {
            _box = box; _textBox = textBox; _palette = palette; _text = text;
        }

        public static GH_Capsule CreateCapsule(RectangleF box, GH_Palette palette) => new GH_Capsule(box, box, palette, null);
        public static GH_Capsule CreateTextCapsule(RectangleF box, RectangleF textBox, GH_Palette palette, string text) => new GH_Capsule(box, textBox, palette, text);

        public void AddOutputGrip(float y) => _outGrips.Add(y);

        /// <summary>
        /// Drawn as a plain filled and outlined rectangle, unlike Grasshopper's rounded, shaded
        /// capsule. Normal, Hidden and Locked palettes all fill silver here, and the locked flag
        /// alone turns the fill grey.
        /// </summary>
        public void Render(Graphics graphics, bool selected, bool locked, bool hidden)
        {
            var fill = locked ? Color.Gainsboro : Fill(_palette);
            using (var brush = new SolidBrush(selected ? Color.FromArgb(fill.A, Color.LightGreen) : fill))
                graphics.FillRectangle(brush, _box);
            using (var pen = new Pen(hidden ? Color.Gray : Color.Black))
            {
                graphics.DrawRectangle(pen, _box.X, _box.Y, _box.Width, _box.Height);
                foreach (var y in _outGrips) graphics.DrawEllipse(pen, _box.Right - 3, y - 3, 6, 6);
            }
            if (!string.IsNullOrEmpty(_text))
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    graphics.DrawString(_text, GH_FontServer.Small, _palette == GH_Palette.Black || _palette == GH_Palette.Brown || _palette == GH_Palette.Blue ? Brushes.White : Brushes.Black, _textBox, format);
        }

        private static Color Fill(GH_Palette palette)
        {
            switch (palette)
            {
                case GH_Palette.Black: return Color.FromArgb(40, 40, 40);
                case GH_Palette.White: return Color.White;
                case GH_Palette.Grey: return Color.Gray;
                case GH_Palette.Brown: return Color.SaddleBrown;
                case GH_Palette.Blue: return Color.SteelBlue;
                case GH_Palette.Pink: return Color.Pink;
                case GH_Palette.Warning: return Color.Orange;
                case GH_Palette.Error: return Color.IndianRed;
                case GH_Palette.Transparent: return Color.Transparent;
                default: return Color.Silver;
            }
        }

        /// <summary>
        /// Empty because this stub's capsule holds nothing to release, whereas the library's
        /// capsule owns drawing resources. Callers still dispose it as they would with the library.
        /// </summary>
        public void Dispose() { }
    }
}
