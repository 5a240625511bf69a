/*
 * Axis selector whose values 0, 1 and 2 match the component indices of Unity's Vector3 indexer (x,
 * y, z).
 */
namespace TelvaRen.Features.Teleport;

public enum CoordinateAxis
{
    X = 0,
    Y = 1,
    Z = 2,
}
