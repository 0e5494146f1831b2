/*
 * Converts between 0xRRGGBB integers and hue, saturation and value, each in the range 0 to 1.
 */
using System;
namespace BoplReborn.Cosmetics
{
internal static partial class ColorValue
{
    internal static uint FromHsv(float hue,float saturation,float value)
    {
        if(float.IsNaN(hue)||float.IsInfinity(hue)||float.IsNaN(saturation)||
           float.IsInfinity(saturation)||float.IsNaN(value)||float.IsInfinity(value))
            throw new ArgumentException("HSV values must be finite.");
        // Hue wraps into [0,1), so -0.25 becomes 0.75.
        hue-=(float)Math.Floor(hue);
        saturation=Math.Clamp(saturation,0,1);
        value=Math.Clamp(value,0,1);
        float scaled=hue*6,fraction=scaled-(int)scaled,p=value*(1-saturation),
            q=value*(1-fraction*saturation),t=value*(1-(1-fraction)*saturation);
        // If hue*6 reaches 6 through float rounding, the modulo sends it back to sector 0.
        // Example: FromHsv(0,1,1) gives p=0 and t=0 in sector 0, so the result is (1,0,0), which
        // is 0xFF0000.
        var rgb=((int)scaled%6)switch
        {
            0=>(value,t,p),1=>(q,value,p),2=>(p,value,t),3=>(p,q,value),4=>(t,p,value),
            _=>(value,p,q),
        };
        return Channel(rgb.Item1)<<16|Channel(rgb.Item2)<<8|Channel(rgb.Item3);
    }
    private static uint Channel(float x)=>(uint)Math.Round(x*255,MidpointRounding.AwayFromZero);
    internal static (float Hue,float Saturation,float Value) ToHsv(uint value)
    {
        float r=((value>>16)&255)/255f,g=((value>>8)&255)/255f,b=(value&255)/255f;
        float high=Math.Max(r,Math.Max(g,b)),low=Math.Min(r,Math.Min(g,b)),delta=high-low;
        // Grays have no hue, so they return hue 0 and saturation 0, with the shared channel level
        // as the value.
        if(delta==0)return(0,0,high);
        float hue=high==r?(g-b)/delta:high==g?2+(b-r)/delta:4+(r-g)/delta;hue/=6;
        return(hue<0?hue+1:hue,delta/high,high);
    }
}
}
