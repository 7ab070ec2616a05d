/*
 * Groups benchmark JSON samples that share the same environment, mode, whole-file hash, length,
 * block size and simulated speed, and reports for each group how many samples ran, how many
 * succeeded, and the median first-node and all-nodes completion times. A sample missing any of
 * those six fields, or holding a value out of range, is dropped before grouping, so it counts in
 * no group. Medians are taken over successful samples only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace VELVEVIO.Shared.Updates.Telemetry;
public sealed record BenchmarkSummary(string Environment,string Mode,string WholeSha256,long FileBytes,long BlockBytes,double SimulatedMbps,
int Samples,int Successful,int Unsuccessful,double? MedianFirstNodeMs,double? MedianAllNodesMs);
public static class BenchmarkAnalysis {
    public static IReadOnlyList<BenchmarkSummary> Summarize(IReadOnlyList<JsonElement> samples) {
        // The size check runs before any sample is inspected, so an oversized list throws even if
        // most of its entries would be dropped.
        if(samples.Count>10_000)throw new ArgumentException("analysis-size-limit");
        var converted=new List<(JsonElement body,string Environment,string Mode,string Sha,long File,long Block,double Mbps)>();
        foreach(var body in samples)if(body.ValueKind==JsonValueKind.Object && body.TryGetProperty("environment",out var environment)&&environment.ValueKind==JsonValueKind.String
            && body.TryGetProperty("mode",out var mode)&&mode.ValueKind==JsonValueKind.String && body.TryGetProperty("wholeSha256",out var sha)&&sha.ValueKind==JsonValueKind.String
            && body.TryGetProperty("length",out var length)&&length.ValueKind==JsonValueKind.Number&&length.TryGetInt64(out var file)&&file>0
            && body.TryGetProperty("blockBytes",out var block)&&block.ValueKind==JsonValueKind.Number&&block.TryGetInt64(out var blockValue)&&blockValue>0
            && body.TryGetProperty("simulatedMbps",out var mbps)&&mbps.ValueKind==JsonValueKind.Number&&mbps.TryGetDouble(out var speed)&&double.IsFinite(speed)&&speed>=0)
            converted.Add((body,environment.GetString()!,mode.GetString()!,sha.GetString()!,file,blockValue,speed));
        // Mbps is part of the key as an exact double, so 10.0 and 10.0001 form separate groups.
        return converted.GroupBy(x=>(x.Environment,x.Mode,x.Sha,x.File,x.Block,x.Mbps)).Select(group=>{
            // A missing outcome, or any string other than "succeeded", counts the sample as
            // unsuccessful.
            var successful=group.Where(x=>x.body.TryGetProperty("outcome",out var o)&&o.ValueKind==JsonValueKind.String&&o.GetString()=="succeeded").ToArray();
            static double? Median(string field,(JsonElement body,string Environment,string Mode,string Sha,long File,long Block,double Mbps)[] values){
                var numbers=new List<double>();
                // Timings that are absent, non-numeric, negative or non-finite are skipped, so a
                // median can rest on fewer values than Successful.
                foreach(var value in values)if(value.body.TryGetProperty(field,out var number)&&number.ValueKind==JsonValueKind.Number&&number.TryGetDouble(out var parsed)&&double.IsFinite(parsed)&&parsed>=0)numbers.Add(parsed);
                numbers.Sort();
                // An odd count returns the middle value, for example 5 for [1,5,9]. An even count
                // averages the two middle values, for example [2,4,10,12] gives 4+(10-4)/2=7. No
                // usable value gives null.
                return numbers.Count==0?null:numbers.Count%2==1?numbers[numbers.Count/2]:numbers[numbers.Count/2-1]+(numbers[numbers.Count/2]-numbers[numbers.Count/2-1])/2.0;
            }
            return new BenchmarkSummary(group.Key.Environment,group.Key.Mode,group.Key.Sha,group.Key.File,group.Key.Block,group.Key.Mbps,group.Count(),
                successful.Length,group.Count()-successful.Length,Median("firstNodeCompletedMs",successful),Median("allNodesCompletedMs",successful));
        }).ToArray();
    }
}
