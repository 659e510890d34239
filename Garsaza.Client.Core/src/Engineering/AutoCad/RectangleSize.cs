/*
 * A rectangle's width and height in millimetres, compared by value wherever two sizes must match.
 */
namespace Garsaza.Client.Core.Engineering.AutoCad;

public sealed record RectangleSize(double WidthMm, double HeightMm);
