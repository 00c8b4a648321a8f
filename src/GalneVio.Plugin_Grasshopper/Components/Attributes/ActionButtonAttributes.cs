/*
 * Extends a component's canvas box with a clickable button strip 22 units high along its bottom.
 * Layout enlarges the bounds and computes the button rectangle, and Render draws a capsule there
 * colored by enabled and hover state. The mouse handlers update the shared hover flag and ask the
 * owner to redraw on each change. A click runs the supplied action only when the enabled callback
 * returns true.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace GalneVio.Plugin_Grasshopper.Components.Attributes
{
  public class ActionButtonAttributes : GH_ComponentAttributes
  {
    private readonly Action _buttonAction;
    private readonly string _buttonText;
    private readonly Func<bool> _isButtonEnabled;
    private readonly IGH_Component _owner;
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

      // Add extra height to the component for the button
      var rec = GH_Convert.ToRectangle(Bounds);
      // The same 22 is used for the button rectangle below, so the strip exactly fills the added
      // height.
      rec.Height += 22;
      Bounds = rec;

      // Calculate button bounds - using the same width as the component itself
      float buttonWidth = _owner.Attributes.Bounds.Width;
      _buttonBounds = new RectangleF(
        rec.X + (rec.Width - buttonWidth) / 2,
        rec.Bottom - 22,
        buttonWidth,
        22);
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
      base.Render(canvas, graphics, channel);

      if (channel == GH_CanvasChannel.Objects)
      {
        // Draw the button
        using (var capsule = GH_Capsule.CreateCapsule(_buttonBounds, GH_Palette.Normal, 3, 0))
        {
          // The callback is queried on every render, so the button's look follows state without a
          // relayout.
          var enabled = _isButtonEnabled();

          var buttonColor = enabled
            ? _mouseOverButton ? Color.FromArgb(255, 230, 255) : Color.FromArgb(240, 240, 240)
            : Color.LightGray;

          capsule.Render(graphics, buttonColor);

          // Draw button text
          var textColor = enabled ? Color.Black : Color.DarkGray;
          var textFormat = new StringFormat
          {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
          };

          graphics.DrawString(_buttonText, GH_FontServer.Small, new SolidBrush(textColor), _buttonBounds,
            textFormat);
        }
      }
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
      // Check if mouse is over button
      if (_buttonBounds.Contains(e.CanvasLocation))
      {
        // A redraw is requested only when the hover state changes, not on every movement inside
        // the button.
        if (!_mouseOverButton)
        {
          _mouseOverButton = true;
          _owner.OnDisplayExpired(true);
        }

        sender.Cursor = Cursors.Hand;
        return GH_ObjectResponse.Handled;
      }

      if (_mouseOverButton)
      {
        _mouseOverButton = false;
        sender.Cursor = Cursors.Default;
        _owner.OnDisplayExpired(true);
        return base.RespondToMouseMove(sender, e);
      }


      return base.RespondToMouseMove(sender, e);
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
      // Clicks on a disabled button fall through to the base handling.
      if (_buttonBounds.Contains(e.CanvasLocation) && _isButtonEnabled())
      {
        _buttonAction?.Invoke();

        return GH_ObjectResponse.Handled;
      }

      return base.RespondToMouseDown(sender, e);
    }

    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
      // Mouse up clears any hover state, resets the cursor and releases the mouse.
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
