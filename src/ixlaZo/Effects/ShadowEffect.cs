/*
 * Declares a routing effect, found by its effect id, that carries a shadow's radius, color and x/y
 * offset.
 */
using Xamarin.Forms;

namespace ixlaZo.Effects
{
  public class ShadowEffect : RoutingEffect
  {
    public ShadowEffect() : base("ixlaZo.ShadowEffect")
    {
    }
    public float Radius { get; set; }
    public Color Color { get; set; }
    public float DistanceX { get; set; }
    public float DistanceY { get; set; }
  }
}
