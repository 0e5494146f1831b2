/*
 * Computes an order-independent 64-bit hash of fixed-point transform samples plus a random-number
 * state, using FNV-1a over eight bytes per value.
 */
namespace BoplReborn.Core;

using System;
using System.Collections.Generic;

internal readonly struct FixedTransformSample:IComparable<FixedTransformSample>
{
    private readonly long x,y,rotation,scale;
    internal FixedTransformSample(long x,long y,long rotation,long scale)
    {this.x=x;this.y=y;this.rotation=rotation;this.scale=scale;}

    /// <summary>
    /// Orders samples by x, then y, rotation and scale, so sorting yields one sequence for any
    /// input order.
    /// </summary>
    public int CompareTo(FixedTransformSample other)
    {
        var comparison=x.CompareTo(other.x);if(comparison!=0)return comparison;
        comparison=y.CompareTo(other.y);if(comparison!=0)return comparison;
        comparison=rotation.CompareTo(other.rotation);if(comparison!=0)return comparison;
        return scale.CompareTo(other.scale);
    }

    internal ulong AppendTo(ulong hash)
    {
        hash=TransformChecksum.Append(hash,unchecked((ulong)x));
        hash=TransformChecksum.Append(hash,unchecked((ulong)y));
        hash=TransformChecksum.Append(hash,unchecked((ulong)rotation));
        return TransformChecksum.Append(hash,unchecked((ulong)scale));
    }
}

internal static class TransformChecksum
{
    internal static ulong Compute(List<FixedTransformSample> samples,uint rngState)
    {
        // Sorts the caller's list in place, and the count is hashed before the samples.
        samples.Sort();
        // Start like a 64-bit FNV-1a checksum.
        var hash=14695981039346656037UL;
        hash=Append(hash,rngState);hash=Append(hash,unchecked((ulong)samples.Count));
        foreach(var sample in samples)hash=sample.AppendTo(hash);
        return hash;
    }

    internal static ulong Append(ulong hash,ulong value)
    {
        // Feeds the value low byte first: 0x0102 feeds 0x02, then 0x01, then six zero bytes, each
        // XORed in and multiplied by the FNV prime.
        for(var byteIndex=0;byteIndex<8;byteIndex++)
        {
            hash=(hash^unchecked((byte)value))*1099511628211UL;
            value>>=8;
        }
        return hash;
    }
}
