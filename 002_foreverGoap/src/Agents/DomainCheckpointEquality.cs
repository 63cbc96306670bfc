/*
 * Decides whether two settlement or building records are identical, field by field, for checkpoint
 * comparison. Floating-point values compare by their bit patterns, and the string-keyed maps
 * compare pair by pair in enumeration order. Before the field list is used, static flags ask
 * Newtonsoft's default contract resolver which readable, non-ignored members each type serializes.
 * If that set differs from the hand-written list, Same returns true only when both arguments are
 * the same reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using forever.Goap.Protocol;
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace forever.Goap.Agents;

internal static class DomainCheckpointEquality {
    /// <summary>
    /// Two nulls are the same reference and compare equal, while one null against a record is
    /// unequal.
    /// </summary>
    internal static bool Same(SettlementRecord a,SettlementRecord b)
        =>ReferenceEquals(a,b)||(SettlementComparisonComplete&&
        a!=null&&b!=null&&a.Id==b.Id&&a.Name==b.Name&&a.StrategyId==b.StrategyId&&a.CityWorksiteId==b.CityWorksiteId&&
        SameVector(a.Center,b.Center)&&a.ColorRgba==b.ColorRgba&&SameDouble(a.FoundedHours,b.FoundedHours)&&
        SameDouble(a.LastGrowthHours,b.LastGrowthHours)&&a.BootstrapSpawned==b.BootstrapSpawned&&
        SameMap(a.Stock,b.Stock)&&SameMap(a.Orders,b.Orders)&&a.ArchetypeId==b.ArchetypeId&&a.Culture==b.Culture&&
        a.AffiliatedSettlementId==b.AffiliatedSettlementId&&a.Treasury==b.Treasury&&
        SameMap(a.StockQuality,b.StockQuality)&&SameMap(a.Conflicts,b.Conflicts)&&SameMap(a.TradeTies,b.TradeTies));
    /// <summary>
    /// Yaw compares by float bits, so 0 and negative zero differ.
    /// </summary>
    internal static bool Same(BuildingRecord a,BuildingRecord b)
        =>ReferenceEquals(a,b)||(BuildingComparisonComplete&&
        a!=null&&b!=null&&a.Id==b.Id&&a.SettlementId==b.SettlementId&&a.WorksiteId==b.WorksiteId&&
        SameVector(a.Position,b.Position)&&
        BitConverter.SingleToInt32Bits(a.Yaw)==BitConverter.SingleToInt32Bits(b.Yaw)&&a.Completed==b.Completed&&a.Revision==b.Revision&&
        SameArray(a.Delivered,b.Delivered)&&a.OwnerPlayer==b.OwnerPlayer&&SameMap(a.Modifiers,b.Modifiers)&&
        SameMap(a.Ledger,b.Ledger)&&SameMap(a.LedgerQuality,b.LedgerQuality)&&a.Coins==b.Coins);
    /// <summary>
    /// Bit comparison makes NaN equal to itself when the bits match, and makes 0.0 unequal to -0.0.
    /// </summary>
    static bool SameDouble(double a,double b)=>BitConverter.DoubleToInt64Bits(a)==BitConverter.DoubleToInt64Bits(b);
    static bool SameVector(Vec3 a,Vec3 b)=>SameDouble(a.X,b.X)&&SameDouble(a.Y,b.Y)&&SameDouble(a.Z,b.Z);
    static bool SameArray(int[] a,int[] b){
        if(ReferenceEquals(a,b))return true;if(a==null||b==null||a.Length!=b.Length)return false;
        for(int i=0;i<a.Length;i++)if(a[i]!=b[i])return false;return true;
    }
    /// <summary>
    /// Entries must appear in the same order, so two maps with equal contents enumerated in
    /// different orders are unequal. Keys compare ordinally even if a map uses another comparer.
    /// </summary>
    static bool SameMap(Dictionary<string,int> a,Dictionary<string,int> b){
        if(ReferenceEquals(a,b))return true;if(a==null||b==null||a.Count!=b.Count)return false;
        using var ae=a.GetEnumerator();using var be=b.GetEnumerator();
        while(ae.MoveNext()){if(!be.MoveNext()||!string.Equals(ae.Current.Key,be.Current.Key,StringComparison.Ordinal)||ae.Current.Value!=be.Current.Value)return false;}
        return true;
    }
    static bool SameMap(Dictionary<string,double> a,Dictionary<string,double> b){
        if(ReferenceEquals(a,b))return true;if(a==null||b==null||a.Count!=b.Count)return false;
        using var ae=a.GetEnumerator();using var be=b.GetEnumerator();
        while(ae.MoveNext()){if(!be.MoveNext()||!string.Equals(ae.Current.Key,be.Current.Key,StringComparison.Ordinal)||!SameDouble(ae.Current.Value,be.Current.Value))return false;}
        return true;
    }
    /// <summary>
    /// Each list must name exactly the members the serializer writes for its type.
    /// </summary>
    static readonly string[] SettlementComparedFields={"Id","Name","StrategyId","CityWorksiteId","Center","ColorRgba","FoundedHours","LastGrowthHours","BootstrapSpawned","Stock","Orders","ArchetypeId","Culture","AffiliatedSettlementId","Treasury","StockQuality","Conflicts","TradeTies"};
    static readonly string[] BuildingComparedFields={"Id","SettlementId","WorksiteId","Position","Yaw","Completed","Revision","Delivered","OwnerPlayer","Modifiers","Ledger","LedgerQuality","Coins"};
    /// <summary>
    /// Length belongs to the expected serialized set of Vec3, while SameVector compares only X, Y
    /// and Z.
    /// </summary>
    static readonly string[] Vec3ComparedFields={"X","Y","Z","Length"};
    static readonly IContractResolver Contracts=new DefaultContractResolver();
    static bool ContractMatches(Type type,string[] compared){
        if(Contracts.ResolveContract(type) is not JsonObjectContract contract)return false;
        // UnderlyingName is the CLR member name, so a JSON rename does not affect the match.
        var properties=contract.Properties.Where(p=>!p.Ignored&&p.Readable).Select(p=>p.UnderlyingName).ToList();
        // The count check rejects a list with a repeated name that would otherwise pass SetEquals.
        return properties.Count==compared.Length&&new HashSet<string>(properties).SetEquals(compared);
    }
    /// <summary>
    /// Static initializers run in textual order, so these flags must stay below the arrays and
    /// Contracts they read.
    /// </summary>
    internal static readonly bool SettlementComparisonComplete=ContractMatches(typeof(Vec3),Vec3ComparedFields)&&ContractMatches(typeof(SettlementRecord),SettlementComparedFields);
    internal static readonly bool BuildingComparisonComplete=ContractMatches(typeof(Vec3),Vec3ComparedFields)&&ContractMatches(typeof(BuildingRecord),BuildingComparedFields);
}
