// Stand-in for the game's fixed-point math: a 32.32 fixed-point number (BoplFixedMath.Fix) and a 2D vector of them, integer math only.
using System;
using UnityEngine;

namespace BoplFixedMath
{
    public partial struct Fix : IEquatable<Fix>
    {
        public long m_rawValue;

        public static readonly Fix Zero = default;
        public static readonly Fix One = FromRaw(1L << 32);
        public static readonly Fix Pi = FromRaw(13493037705L);
        public static readonly Fix PiTimes2 = FromRaw(26986075409L);
        public static readonly Fix PiOver2 = FromRaw(6746518852L);
        public static readonly Fix MaxValue = FromRaw(long.MaxValue);

        public static Fix FromRaw(long raw) { Fix f; f.m_rawValue = raw; return f; }

        static Fix Saturate(Int128 raw) => FromRaw(raw > long.MaxValue ? long.MaxValue : raw < long.MinValue ? long.MinValue : (long)raw);

        public static implicit operator Fix(long value) => FromRaw(value << 32);
        public static explicit operator Fix(double value) => FromRaw((long)Math.Round(value * 4294967296.0));
        public static explicit operator double(Fix value) => value.m_rawValue / 4294967296.0;
        public static explicit operator float(Fix value) => (float)(value.m_rawValue / 4294967296.0);

        public static Fix operator +(Fix a, Fix b) => FromRaw(a.m_rawValue + b.m_rawValue);
        public static Fix operator -(Fix a, Fix b) => FromRaw(a.m_rawValue - b.m_rawValue);
        public static Fix operator -(Fix a) => FromRaw(-a.m_rawValue);
        public static Fix operator *(Fix a, Fix b) => Saturate(((Int128)a.m_rawValue * b.m_rawValue) >> 32);
        public static Fix operator /(Fix a, Fix b)
        {
            if (b.m_rawValue == 0) throw new DivideByZeroException();
            return Saturate(((Int128)a.m_rawValue << 32) / b.m_rawValue);
        }
        public static Fix operator %(Fix a, Fix b) => FromRaw(a.m_rawValue % b.m_rawValue);
        public static bool operator ==(Fix a, Fix b) => a.m_rawValue == b.m_rawValue;
        public static bool operator !=(Fix a, Fix b) => a.m_rawValue != b.m_rawValue;
        public static bool operator <(Fix a, Fix b) => a.m_rawValue < b.m_rawValue;
        public static bool operator >(Fix a, Fix b) => a.m_rawValue > b.m_rawValue;
        public static bool operator <=(Fix a, Fix b) => a.m_rawValue <= b.m_rawValue;
        public static bool operator >=(Fix a, Fix b) => a.m_rawValue >= b.m_rawValue;

        public static Fix Abs(Fix a) => a.m_rawValue < 0 ? -a : a;
        public static Fix Max(Fix a, Fix b) => a > b ? a : b;
        public static Fix Min(Fix a, Fix b) => a < b ? a : b;
        public static Fix Clamp(Fix a, Fix min, Fix max) => a < min ? min : a > max ? max : a;

        // Bit-by-bit integer square root of raw << 32, so the result keeps 32 fraction bits.
        public static Fix Sqrt(Fix a)
        {
            if (a.m_rawValue <= 0) return Zero;
            UInt128 n = (UInt128)(ulong)a.m_rawValue << 32, root = 0, bit = (UInt128)1 << 126;
            while (bit > n) bit >>= 2;
            while (bit != 0)
            {
                if (n >= root + bit) { n -= root + bit; root = (root >> 1) + bit; }
                else root >>= 1;
                bit >>= 2;
            }
            return FromRaw((long)root);
        }

        // Taylor series after folding the angle into [-pi/2, pi/2].
        public static Fix Sin(Fix x)
        {
            x %= PiTimes2;
            if (x > Pi) x -= PiTimes2; else if (x < -Pi) x += PiTimes2;
            if (x > PiOver2) x = Pi - x; else if (x < -PiOver2) x = -Pi - x;
            Fix term = x, sum = x, square = x * x;
            for (long n = 1; n <= 8; n++)
            {
                term = -term * square / (Fix)(2 * n * (2 * n + 1));
                sum += term;
            }
            return sum;
        }
        public static Fix Cos(Fix x) => Sin(x + PiOver2);

        public bool Equals(Fix other) => m_rawValue == other.m_rawValue;
        public override bool Equals(object obj) => obj is Fix f && Equals(f);
        public override int GetHashCode() => m_rawValue.GetHashCode();
        public override string ToString() => ((double)this).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
    }

    public partial struct Vec2 : IEquatable<Vec2>
    {
        public Fix x, y;

        public Vec2(Fix x, Fix y) { this.x = x; this.y = y; }
        // The unit vector at an angle in radians.
        public Vec2(Fix angle) { x = Fix.Cos(angle); y = Fix.Sin(angle); }

        public static readonly Vec2 zero = default;
        public static readonly Vec2 up = new Vec2(Fix.Zero, Fix.One);
        public static readonly Vec2 right = new Vec2(Fix.One, Fix.Zero);

        public static Fix Dot(Vec2 a, Vec2 b) => a.x * b.x + a.y * b.y;
        public static Fix SqrMagnitude(Vec2 a) => Dot(a, a);
        public static Fix Magnitude(Vec2 a) => Fix.Sqrt(SqrMagnitude(a));
        public static Vec2 NormalizedSafe(Vec2 a)
        {
            Fix length = Magnitude(a);
            return length == Fix.Zero ? zero : new Vec2(a.x / length, a.y / length);
        }
        // Complex products: a quarter turn counterclockwise, a quarter turn clockwise, and a rotation.
        public static Vec2 MulByI(Vec2 a) => new Vec2(-a.y, a.x);
        public static Vec2 MulByNegI(Vec2 a) => new Vec2(a.y, -a.x);
        public static Vec2 ComplexMul(Vec2 a, Vec2 b) => new Vec2(a.x * b.x - a.y * b.y, a.x * b.y + a.y * b.x);

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
        public static Vec2 operator -(Vec2 a) => new Vec2(-a.x, -a.y);
        public static Vec2 operator *(Vec2 a, Fix s) => new Vec2(a.x * s, a.y * s);
        public static Vec2 operator /(Vec2 a, Fix s) => new Vec2(a.x / s, a.y / s);
        public static bool operator ==(Vec2 a, Vec2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);

        public static explicit operator Vector2(Vec2 v) => new Vector2((float)v.x, (float)v.y);
        public static explicit operator Vector3(Vec2 v) => new Vector3((float)v.x, (float)v.y, 0f);

        public bool Equals(Vec2 other) => this == other;
        public override bool Equals(object obj) => obj is Vec2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x}, {y})";
    }
}
