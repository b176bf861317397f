/*
 * Defines the messages that carry company commands and company state between peers. A request
 * carries a user, run, seed, dismiss flag and commander to the host. The host's snapshot lists
 * each player's renown, capacity and companies with their unit network ids. A client applies it
 * only after checking that it belongs to the current run, is newer than the last one accepted, and
 * stays within fixed limits.
 */
using System.Linq; using R2API.Networking.Interfaces; using UnityEngine; using UnityEngine.Networking;
namespace BazaarGauntlet { internal sealed class GauntletCommandRequest : MessageBase { internal NetworkInstanceId User, RunId; internal ulong Seed; internal bool Dismiss; internal byte Commander;
    /// <summary>
    /// RunId is written before User, against the declaration order, and Deserialize reads in the
    /// same order, so the two methods must change together.
    /// </summary>
    public override void Serialize(NetworkWriter writer){writer.Write(RunId);writer.Write(User);writer.Write(Seed);writer.Write(Dismiss);writer.Write(Commander);}
    public override void Deserialize(NetworkReader reader){RunId=reader.ReadNetworkId();User=reader.ReadNetworkId();Seed=reader.ReadUInt64();Dismiss=reader.ReadBoolean();Commander=reader.ReadByte();}
    public GauntletCommandRequest(){} }
public sealed class GauntletCommandSnapshot : MessageBase, INetMessage { internal const int MaxAccounts=16, MaxCompanies=12, MaxUnits=12;
    internal readonly System.Collections.Generic.List<GauntletCompanies.View> Views=new System.Collections.Generic.List<GauntletCompanies.View>();
    internal NetworkInstanceId RunId; internal ulong Seed, Sequence; internal byte Capacity;
    /// <summary>
    /// Each count byte is clamped with Math.Min, and the loop uses Take with the same limit, so a
    /// count always matches the entries written after it; extra views, companies or units are
    /// dropped.
    /// </summary>
    public override void Serialize(NetworkWriter writer){writer.Write(RunId);writer.Write(Seed);writer.Write(Sequence);writer.Write(Capacity);writer.Write((byte)System.Math.Min(MaxAccounts,Views.Count));foreach(var v in Views.Take(MaxAccounts)){writer.Write(v.Player);writer.Write(v.Renown);writer.Write((byte)v.Capacity);writer.Write((byte)System.Math.Min(MaxCompanies,v.Companies.Count));foreach(var c in v.Companies.Take(MaxCompanies)){writer.Write((byte)c.Commander);writer.Write(c.Fallen);writer.Write((byte)System.Math.Min(MaxUnits,c.Units.Length));foreach(var unit in c.Units.Take(MaxUnits))writer.Write(unit);}}}
    /// <summary>
    /// Counts above the limits throw before any array is allocated, so a message cannot demand a
    /// large buffer.
    /// </summary>
    public override void Deserialize(NetworkReader reader){RunId=reader.ReadNetworkId();Seed=reader.ReadUInt64();Sequence=reader.ReadUInt64();Capacity=reader.ReadByte();int n=reader.ReadByte();Views.Clear();if(n>MaxAccounts)throw new System.FormatException("Too many company accounts.");for(int i=0;i<n;i++){var v=new GauntletCompanies.View{Player=reader.ReadUInt64(),Renown=reader.ReadInt64(),Capacity=reader.ReadByte()};int m=reader.ReadByte();if(m>MaxCompanies)throw new System.FormatException("Too many companies.");for(int j=0;j<m;j++){var c=new GauntletCompanies.CompanyView{Commander=reader.ReadByte(),Fallen=reader.ReadBoolean()};int k=reader.ReadByte();if(k>MaxUnits)throw new System.FormatException("Too many units.");c.Units=new NetworkInstanceId[k];for(int u=0;u<c.Units.Length;u++)c.Units[u]=reader.ReadNetworkId();v.Companies.Add(c);}Views.Add(v);}}
    /// <summary>
    /// The host ignores its own broadcast. Sequence must exceed the last accepted value: 7 after 6
    /// passes, while a repeated 6 is dropped. Every capacity and commander index must also be in
    /// range.
    /// </summary>
    public void OnReceived(){if(UnityEngine.Networking.NetworkServer.active)return;var controller=GauntletController.Current;if(!controller||!controller.Companies||controller.Run.netId!=RunId||controller.RunKey!=Seed||Sequence<=controller.Companies.ReceivedSequence||Capacity<1||Capacity>3||Views.Count>MaxAccounts||Views.Any(v=>v.Renown<0||v.Capacity<1||v.Capacity>4||v.Companies.Count>MaxCompanies||v.Companies.Any(c=>c.Commander>=GauntletCommandRoster.Commanders.Length||c.Units.Length>MaxUnits)))return;controller.Companies.Accept(this);}
}}
#pragma warning restore CS0612,CS0618,CS0672
