/*
 * Draws a clickable button strip below a Grasshopper component and runs a supplied callback when
 * it is pressed. Layout grows the component's bounds by 22 units and stores the strip rectangle in
 * _buttonBounds, which Render paints and all three mouse handlers hit-test against.
 * _mouseOverButton is shared hover state: the handlers flip it and expire the owner's display so
 * Render repaints in the matching color. The enabled delegate is called on every render and every
 * mouse down, so the button's look and clickability follow it live.
 */
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;

namespace GalneVio.PluginGrasshopper.Components.Attributes
{
    public class ActionButtonAttributes : GH_ComponentAttributes
    {
        private readonly Action _buttonAction;
        private readonly string _buttonText;
        private readonly Func<bool> _isButtonEnabled;
        private readonly IGH_Component _owner;
        /// <summary>
        /// Canvas-space rectangle of the button, valid only after Layout has run.
        /// </summary>
        private RectangleF _buttonBounds;
        private bool _mouseOverButton;

        public ActionButtonAttributes(IGH_Component owner, string buttonText, Action buttonAction, Func<bool> isButtonEnabled)
          : base(owner)
        {
            _owner = owner;
            _buttonText = buttonText;
            _buttonAction = buttonAction;
            _isButtonEnabled = isButtonEnabled;
        }

        protected override void Layout()
        {
            base.Layout();

            var rec0 = GH_Convert.ToRectangle(Bounds);
            // Extends the component downward by the button height; for example a 60-unit-high body
            // becomes 82, with the button in its bottom 22.
            rec0.Height += 22;

            Bounds = rec0;

            float compWidth = _owner.Attributes.Bounds.Width;
            // The button takes the width of the owner's attributes and is centered horizontally;
            // when that width equals rec0.Width the offset is zero and the strip starts at rec0.X.
            _buttonBounds = new RectangleF(
              rec0.X + (rec0.Width - compWidth) / 2,
              rec0.Bottom - 22,
              compWidth,
              22);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);

            // Drawing only on the Objects channel paints the button once per frame, on top of the
            // component body drawn by base.Render.
            if (channel == GH_CanvasChannel.Objects)
            {
                using (GH_Capsule capsule = GH_Capsule.CreateCapsule(_buttonBounds, GH_Palette.Normal, 3, 0))
                {
                    bool enabled = _isButtonEnabled();

                    // Three fill states: enabled and hovered, enabled, and disabled, which ignores
                    // hover.
                    Color fillColor = enabled
                      ? (_mouseOverButton ? Color.FromArgb(255, 230, 255) : Color.FromArgb(240, 240, 240))
                      : Color.LightGray;

                    capsule.Render(graphics, fillColor);

                    Color textColor = enabled ? Color.Black : Color.DarkGray;

                    var format = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };

                    graphics.DrawString(_buttonText, GH_FontServer.Small, new SolidBrush(textColor), _buttonBounds, format);

                }
            }
        }

        // Responde a mouse move
        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (_buttonBounds.Contains(e.CanvasLocation))
            {
                if (!_mouseOverButton)
                {
                    _mouseOverButton = true;
                    // Redraws only on the transition into the button, not on every move inside it.
                    _owner.OnDisplayExpired(true);
                }
                sender.Cursor = Cursors.Hand;
                return GH_ObjectResponse.Handled;
            }
            else
            {
                if (_mouseOverButton)
                {
                    _mouseOverButton = false;
                    sender.Cursor = Cursors.Default;
                    _owner.OnDisplayExpired(true);
                    return base.RespondToMouseMove(sender, e);
                }
            }
            return base.RespondToMouseMove(sender, e);
        }

        //  Responde a mouse down
        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // A click outside the button, or on a disabled one, falls through to the base handler
            // so normal selection and dragging still work.
            if (_buttonBounds.Contains(e.CanvasLocation) && _isButtonEnabled())
            {
                _buttonAction?.Invoke();
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseDown(sender, e);
        }

        // Responde a mouse up
        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Clears hover on any mouse up, even over the button; the next mouse move sets it
            // again.
            if (_mouseOverButton)
            {
                _mouseOverButton = false;
                sender.Cursor = Cursors.Default;
                _owner.OnDisplayExpired(true);
                return GH_ObjectResponse.Release;
            }
            return base.RespondToMouseUp(sender, e);
        }
    }
}
