/*
 * Rectangle helpers for menu drawing: one shrinks a rect evenly on every side, the other outlines
 * a rect with four strips filled through Theme.Fill.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.UI
{
    internal static class MenuDrawing
    {
        internal static Rect Inset(Rect rect, float amount)
        {
            // Width and height are floored at zero, so an inset larger than half the size gives an
            // empty rect instead of a negative one.
            return new Rect(rect.x + amount, rect.y + amount,
                Mathf.Max(0f, rect.width - amount * 2f),
                Mathf.Max(0f, rect.height - amount * 2f));
        }

        internal static void DrawRectOutline(Rect rect, Color color, float thickness)
        {
            Theme.Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
            Theme.Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            Theme.Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
            Theme.Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
        }
    }
}
