/*
 * Folds simulation state into a 64-bit checksum and writes checksums to a line-based text trace.
 * SimulationChecksum appends values through TransformChecksum.Append. TickTrace writes a header
 * with the format and game hash, a scene line opening each segment, one tick line per sample, and
 * an end line from Close.
 */
namespace BoplReborn.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

internal struct SimulationChecksum
{
    internal ulong Value{get;private set;}

    internal SimulationChecksum(ulong transformHash)
    {
        // Bind the captured transform hash and the hasher version into every
        // interval checksum.
        Value=TransformChecksum.Append(transformHash,2);
    }

    /// <summary>
    /// Negative values keep their bit pattern, so -1 appends as all ones.
    /// </summary>
    internal void Add(long value)=>
        Value=TransformChecksum.Append(Value,unchecked((ulong)value));

    internal void AddSorted(List<ulong> hashes)
    {
        // Sorts the caller's list in place so collection order does not matter, and appends the
        // count first so the hash also covers how many values came.
        hashes.Sort();Add(hashes.Count);foreach(var hash in hashes)Add(unchecked((long)hash));
    }
}

internal sealed class TickTrace:IDisposable
{
    internal const string Format="boplreborn-ticks-v1";
    internal const string ExpandedFormat="boplreborn-ticks-v2";
    private readonly TextWriter writer;
    private readonly int limit;
    private int segment,samples;
    private int? previousTick;
    private bool closed;

    internal TickTrace(TextWriter writer,string gameHash,int limit,
        string format=Format)
    {
        if(!CanonicalData.IsHash(gameHash))
            throw new ArgumentException("Expected lowercase SHA-256.",nameof(gameHash));
        if(limit<1)throw new ArgumentOutOfRangeException(nameof(limit));
        this.writer=writer;this.limit=limit;
        writer.WriteLine($"{format}\t{gameHash}");
    }

    internal bool AtLimit=>samples>=limit;
    internal void Record(string scene,int tick,ulong checksum)
    {
        if(closed||AtLimit)throw new InvalidOperationException(
            "Trace cannot accept another sample.");
        // In-process MatchLoop resets can start again below the previous high
        // tick. Tag every instance segment so independent traces remain usable.
        if(previousTick.HasValue&&tick<=previousTick.Value)ClearSession();
        // A segment opens on the first sample and after any clear; ticks 5, 6 then 3 give segment
        // 1 with two ticks and segment 2 starting at tick 3.
        if(!previousTick.HasValue)
        {
            var encoded=Convert.ToBase64String(Encoding.UTF8.GetBytes(scene));
            writer.WriteLine(FormattableString.Invariant(
                $"scene\t{++segment}\t{encoded}"));
        }
        writer.WriteLine(FormattableString.Invariant($"tick\t{tick}\t{checksum:x16}"));
        previousTick=tick;
        samples++;
    }
    internal void ClearSession()
    {
        previousTick=null;
        // An expanded divergence trace is often killed immediately after the
        // clearing line; release the buffered, already-identical sample.
        writer.Flush();
    }

    internal void Close(string reason)
    {
        // Close runs once, and the writer is disposed even if writing the end line fails.
        if(closed)return;closed=true;
        try{writer.WriteLine($"end\t{reason}\t"+
            samples.ToString(CultureInfo.InvariantCulture));}
        finally{writer.Dispose();}
    }
    public void Dispose()=>Close("shutdown");
}
