/*
 * Watches captured EtherCAT frames, keeps a per-station copy of the sync manager, FMMU and SII
 * interface registers, and uses it to work out where each PDO entry sits in the logical process
 * image. Observe first passes every datagram through Configure, hands mailbox traffic to the CoE
 * decoder, and then decodes logical LRD/LWR/LRW data against the cached signal list. Signals
 * rebuilds that list only when Version or the session changes. Version is the sum of this class's
 * configuration counter and the CoE decoder's counter, so a change on either side invalidates the
 * cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace EtherCatCommunication;
/// <summary>Observes complete PDO assignment/mapping commits and decodes exact process objects.</summary>
public sealed class ProcessDecoder(EsiCatalog catalog,Action<CoeMessage>? coeMessage=null,Action<CoeObject>? coeObject=null){
 /// <summary>
 /// Incremented on every change that can alter the decoded layout; Signals compares the resulting
 /// Version against its cached value.
 /// </summary>
 private readonly EsiCatalog catalog=catalog; private long configurationVersion;
 /// <summary>
 /// positionRequests holds pending position-to-station-address writes, keyed by datagram index and
 /// station, until the answered frame arrives. slaves is keyed by configured station address, and
 /// both tables are capped at 4096 entries.
 /// </summary>
 private readonly Dictionary<(byte,ushort),(int Position,DateTime CaptureUtc,ulong? Hardware)> positionRequests=[]; private readonly Dictionary<ushort,Slave> slaves=[];
 public CoeDecoder Coe{get;}=new(coeMessage,coeObject);
 /// <summary>
 /// Used only as a cache key, so any change to either counter forces Signals to rebuild.
 /// </summary>
 public long Version=>configurationVersion+Coe.Version;
 /// <summary>
 /// Increments the version so the next Signals call rebuilds instead of returning signals for
 /// stations that were just cleared.
 /// </summary>
 public void Reset(){slaves.Clear();positionRequests.Clear();Coe.Reset();configurationVersion++;}
 /// <summary>
 /// Little-endian read of four bytes starting at p.
 /// </summary>
 private static uint U32(byte[] b,int p) => b[p]|(uint)b[p+1]<<8|(uint)b[p+2]<<16|(uint)b[p+3]<<24;
 /// <summary>
 /// Returns null unless every byte in [start, start+length) has been seen, so callers never decode
 /// a partly observed register block.
 /// </summary>
 private static byte[]? Get(Dictionary<int,byte> map,int start,int length){var a=new byte[length];for(var i=0;i<length;i++)if(!map.TryGetValue(start+i,out a[i]))return null;return a;}
 private void Configure(CaptureFrame frame,Datagram d){
  // An APWR of two bytes to register 0x10 assigns a station address to an auto-increment position.
  if(d.Command==(byte)EtherCatCommand.APWR&&d.Offset==0x10&&d.Data.Length==2){var station=FrameDecoder.U16(d.Data,0);var key=(d.Index,station);
   // A zero working counter is treated as the outgoing request. The position is 1 minus the
   // address as a ushort, so address 0 gives 1 and 0xFFFF gives 2. Out-of-range positions drop the
   // pending entry.
   if(d.WorkingCounter==0){int position=unchecked((ushort)(1-d.Address));if(position is>=1 and<=4096&&positionRequests.Count<4096)positionRequests[key]=(position,frame.CaptureUtc,frame.HardwareNanoseconds);else positionRequests.Remove(key);}
   else if(d.WorkingCounter==1&&positionRequests.Remove(key,out var request)){var fresh=request.Hardware is ulong before&&frame.HardwareNanoseconds is ulong now?now>=before&&now-before<=1_000_000_000UL:frame.CaptureUtc>=request.CaptureUtc&&frame.CaptureUtc-request.CaptureUtc<=TimeSpan.FromSeconds(1);
    // The reply counts as fresh only within one second of the request, by hardware time when both
    // frames have it and by capture time otherwise. Any other station already claiming this
    // position is then removed.
    if(fresh){foreach(var stale in slaves.Where(s=>s.Key!=station&&s.Value.Position==request.Position).Select(s=>s.Key).ToArray()){slaves.Remove(stale);configurationVersion++;}
     if(!slaves.TryGetValue(station,out var current)){if(slaves.Count>=4096)return;slaves[station]=current=new();}
     // A station that moves to a new position gets a fresh record, which discards registers
     // captured under the old position.
     if(current.Position!=null&&current.Position!=request.Position)slaves[station]=current=new();
     if(current.Position!=request.Position){current.Position=request.Position;configurationVersion++;}}}}
  // Register shadowing below only trusts configured-address reads and writes answered by exactly
  // one slave.
  if((d.Command!=(byte)EtherCatCommand.FPRD&&d.Command!=(byte)EtherCatCommand.FPWR)||d.WorkingCounter!=1)return;
  if(!slaves.TryGetValue(d.Address,out var slave)){if(slaves.Count>=4096)return;slaves[d.Address]=slave=new();}
  for(var i=0;i<d.Data.Length;i++){var reg=d.Offset+i;
   // Only the SII interface (0x500–0x50F), FMMU (0x600–0x6FF) and SM (0x800–0x87F) ranges are
   // kept. A changed byte in SM0/SM1 at offset 0–4 or 6 within the 8-byte SM block invalidates
   // that station's mailbox state.
   if((reg>=0x500&&reg<0x510)||(reg>=0x600&&reg<0x700)||(reg>=0x800&&reg<0x880)){if(!slave.Registers.TryGetValue(reg,out var old)||old!=d.Data[i]){configurationVersion++;if(reg>=0x800&&reg<0x810&&(reg%8<=0x04||reg%8==0x06))Coe.InvalidateMailbox(d.Address);}slave.Registers[reg]=d.Data[i];}
  }
  // Any write touching 0x502–0x507 cancels a pending read. A new pending word address is recorded
  // only when the write covers byte 0x503, the command bits equal 1, and 0x504–0x507 are fully
  // known.
  if(d.Command==(byte)EtherCatCommand.FPWR&&d.Offset<=0x507&&d.Offset+d.Data.Length>0x502){slave.EepromReady=false;slave.PendingWord=null;var pending=Get(slave.Registers,0x504,4);var start=Get(slave.Registers,0x502,2);if(d.Offset<=0x503&&d.Offset+d.Data.Length>0x503&&pending!=null&&start is not null&&(start[1]&0x07)==0x01)slave.PendingWord=U32(pending,0);}
  // Ready requires the top five bits of byte 0x503 to be clear.
  if(d.Command==(byte)EtherCatCommand.FPRD&&d.Offset<=0x502&&d.Offset+d.Data.Length>=0x504){var state=Get(slave.Registers,0x502,2);slave.EepromReady=state!=null&&(state[1]&0xF8)==0;}
  // Requires a data read covering at least 0x508–0x50B after a ready status and a recorded word
  // address.
  if(d.Command==(byte)EtherCatCommand.FPRD&&slave.EepromReady&&slave.PendingWord is uint word&&d.Offset<=0x508&&d.Offset+d.Data.Length>=0x50C){
   // Word addresses are in 16-bit words; word 8 is byte 16, where the identity capture restarts.
   var byteAddress=word*2L;if(word==8){slave.Identity.Clear();configurationVersion++;}
   // Maps each data byte back to its SII byte address and keeps only bytes 16–27. For example,
   // word 10 read as 8 bytes fills bytes 20–27.
   for(var local=0x508-d.Offset;local<d.Data.Length&&d.Offset+local<0x510;local++){var absolute=byteAddress+local-(0x508-d.Offset);if(absolute>=16&&absolute<28){slave.Identity[(int)absolute]=d.Data[local];configurationVersion++;}}
   slave.PendingWord=null;}
 }
 /// <summary>
 /// Keyed by reference, so each cached signal instance owns its own label.
 /// </summary>
 private readonly Dictionary<ProcessSignal,(ulong Raw,string Text)> rawText=new(ReferenceEqualityComparer.Instance);
 private long cachedVersion=-1;private int cachedSession=-1;private ProcessSignal[] cachedSignals=[];
 /// <summary>Returns all plausibly usable PDO-backed signals.  Two independent canonical layouts for
 /// the same terminal may coexist; their field names then intentionally show which PDO owns each range.</summary>
 public IEnumerable<ProcessSignal> Signals(int session){
  // At most 4096 signals are kept. Clearing rawText here drops labels belonging to the replaced
  // signal instances.
  if(cachedVersion!=Version||cachedSession!=session){cachedSignals=BuildSignals(session).Take(4096).ToArray();cachedVersion=Version;cachedSession=session;rawText.Clear();
   var duplicates=cachedSignals.GroupBy(s=>s.ShortName).Where(g=>g.Count()>1).Select(g=>g.Key).ToHashSet();
   // First disambiguation appends object and subindex, e.g. "X" becomes "X-6000.01".
   cachedSignals=cachedSignals.Select(s=>duplicates.Contains(s.ShortName)?s with{ShortName=s.ShortName+"-"+s.ObjectIndex.ToString("X4")+"."+s.SubIndex.ToString("X2")}:s).ToArray();
   duplicates=cachedSignals.GroupBy(s=>s.ShortName).Where(g=>g.Count()>1).Select(g=>g.Key).ToHashSet();
   // Names still duplicated after that get the PDO index and logical bit in hex appended.
   cachedSignals=cachedSignals.Select(s=>duplicates.Contains(s.ShortName)?s with{ShortName=s.ShortName+"-P"+s.PdoIndex.ToString("X4")+"-B"+s.LogicalBit.ToString("X")}:s).ToArray();}
  return cachedSignals;
 }
 /// <summary>
 /// Identity comes from SII bytes 16–27 when complete, otherwise from CoE 0x1018:1–3 when all three
 /// are 4 bytes, otherwise zero. It is marked unverified only when both sources exist and differ.
 /// </summary>
 private IEnumerable<ProcessSignal> BuildSignals(int session){foreach(var pair in slaves){var slave=pair.Value;var identity=Get(slave.Identity,16,12);var sii=Enumerable.Range(1,3).Select(i=>Coe.Value(pair.Key,0x1018,(byte)i)).ToArray();var siiComplete=sii.All(b=>b!=null&&b.Length==4);var vendor=identity==null?siiComplete?U32(sii[0]!,0):0U:U32(identity,0);var product=identity==null?siiComplete?U32(sii[1]!,0):0U:U32(identity,4);var revision=identity==null?siiComplete?U32(sii[2]!,0):0U:U32(identity,8);var unverified=identity!=null&&siiComplete&&(vendor!=U32(sii[0]!,0)||product!=U32(sii[1]!,0)||revision!=U32(sii[2]!,0));
   // No ESI device is matched when the SII identity and the CoE identity object disagree.
   var device=!unverified?catalog?.Match(vendor,product,revision):null;
   // Each of the 16 sync managers needs its first 7 register bytes known and the activate bit set.
   for(var sm=0;sm<16;sm++){var r=Get(slave.Registers,0x800+sm*8,7);if(r==null||(r[6]&1)==0)continue;
    var observedPdos=Coe.MappingObserved(pair.Key,sm);
    EsiPdo[] pdos;
    // The last argument is true only when no SII identity byte and no 0x1018 value has been seen
    // at all.
    if(observedPdos)pdos=DynamicPdos(pair.Key,sm,device,!unverified&&slave.Identity.Count==0&&Enumerable.Range(1,3).Select(i=>Coe.Value(pair.Key,0x1018,(byte)i)).All(b=>b==null)).ToArray();
    else{pdos=device?.Pdos.Where(p=>p.SyncManager==sm).ToArray()??[];if(pdos.Length==0||pdos.Any(p=>!p.Fixed||!p.Mandatory))continue;}
    if(pdos.Length==0)continue;
    // Size is in bits. The SM counts as input when control bits 2–3 are zero.
    var size=pdos.Sum(p=>p.Entries.Sum(e=>e.BitLength));var input=(r[4]&0x0C)==0;
    // Only buffered process data SMs whose length matches the PDO layout are decoded.
    if(pdos.Any(p=>p.Direction=="slave → master"!=input)||(r[4]&3)!=0||(r[4]&0x0C)!=(input?0:4)||(size+7)/8!=FrameDecoder.U16(r,2))continue;
    // SM start address is converted to a bit address so entries can be placed bit by bit.
    var observedSmBase=FrameDecoder.U16(r,0)*8;var observedFmmus=new List<(ulong Logical,int ProcessStart,int Length)>();
    // Enabled FMMUs of the matching type are collected as bit ranges. For example, a length of 2
    // bytes with start bit 0 and end bit 7 gives (2-1)*8+7-0+1=16 bits.
    for(var index=0;index<16;index++){var f=Get(slave.Registers,0x600+index*0x10,13);if(f==null||(f[12]&1)==0)continue;var type=f[11];if(type!=(input?1:2)||f[6]>7||f[7]>7||f[10]>7)continue;var length=(FrameDecoder.U16(f,4)-1)*8+f[7]-f[6]+1;if(length>0)observedFmmus.Add((U32(f,0)*8UL+f[6],FrameDecoder.U16(f,8)*8+f[10],length));}
    // Running bit offset within the SM. Padding and rejected entries still advance it, so later
    // entries keep their place.
    int start=0;
    foreach(var p in pdos)
    foreach(var entry in p.Entries){var logicalStart=observedSmBase+start;start+=entry.BitLength;var matches=observedFmmus.Where(m=>logicalStart>=m.Item2&&logicalStart+entry.BitLength<=m.Item2+m.Item3).ToArray();if(entry.Index==0||entry.BitLength>64||matches.Length!=1)continue;var (logicalBase,processBase,_)=matches[0];var nameBytes=Coe.Value(pair.Key,0x1008,0);var stationName=nameBytes==null?"":new string(Encoding.UTF8.GetString(nameBytes.Take(128).ToArray()).TakeWhile(c=>c!=0).Where(c=>!char.IsControl(c)).ToArray());var device_=string.IsNullOrWhiteSpace(device?.TypeName)?device?.Name is null?"Observed CoE station":device.Name:device.TypeName;var pdoName=string.IsNullOrWhiteSpace(p.Name)?"PDO 0x"+p.Index.ToString("X4"):p.Name;
     var id="EtherCAT/"+device_+" / "+pdoName+" / "+(entry.Name.Length==0?"object":entry.Name)+" [station 0x"+pair.Key.ToString("X4")+", "+(input?"TxPDO":"RxPDO")+" 0x"+p.Index.ToString("X4")+" SM"+sm+", 0x"+entry.Index.ToString("X4")+":"+entry.SubIndex+"]";
     // The logical bit is the FMMU's logical base plus the entry's offset from the FMMU's physical
     // start. For example, an SM at 0x1000 gives bit 0x8000; an entry at offset 16 against an FMMU
     // starting at the same address with logical byte 0x10000 lands on logical bit 0x80010.
     yield return new(id,session,pair.Key,device?.Name ??(stationName.Length>0?stationName:device_),vendor,product,revision,p.Index,entry.Index,entry.SubIndex,p.Direction,entry.DataType,entry.BitLength,(ulong)((long)logicalBase+(logicalStart-processBase)),p.Source??device?.Source,p.Sha256??device?.Sha256,observedPdos?"Observed completed CoE PDO assignment/mapping and active SM/FMMU. "+(p.Source==null||device!=null?"Type/name from SDO Information or exact ESI identity. ":"Device identity unverified; complete PDO layout matches local modular ESI candidates; only unanimous field types/names used. ")+"Aggregate WKC is not per-slave proof.":"Observed SII identity, active SM/FMMU and ESI mandatory fixed PDO; returned aggregate WKC is not per-slave proof",observedPdos?Coe.MappingVersion(pair.Key):0){SlavePosition=slave.Position,ShortName=EtherCatSignalNames.Short(slave.Position,pair.Key,device_,p.Name+" / "+entry.Name,!input,entry.Index,entry.SubIndex,entry.BitLength)};}
  }}}
 private IEnumerable<EsiPdo> DynamicPdos(ushort station,int sm,EsiDevice? device,bool unverifiedIdentity){
  // Only process data SMs (2 and up) with a non-empty 0x1C1x assignment are considered.
  if(sm<2)yield break;var active=Coe.Value(station,(ushort)(0x1C10+sm),0);if(active==null||active.Length!=1||active[0]==0)yield break;var descriptions=new List<EsiPdo>();var standardIndices=new HashSet<ushort>();var objects=0;
  // Nothing is yielded until every PDO is read, so any duplicate, out-of-range or incomplete
  // assignment drops the whole SM.
  for(var subindex=1;subindex<=active[0];subindex++){var mapped=Coe.Value(station,(ushort)(0x1C10+sm),(byte)subindex);if(mapped==null||mapped.Length!=2)yield break;var pdoIndex=FrameDecoder.U16(mapped,0);if(!standardIndices.Add(pdoIndex)||pdoIndex is<0x1600 or>0x17FF and<0x1A00 or>0x1BFF)yield break;var count=Coe.Value(station,pdoIndex,0);if(count==null||count.Length!=1)yield break;
   // Each mapping word packs index, subindex and length. For example, 0x60000108 is 0x6000:01 with
   // 8 bits. A length that contradicts the SDO description aborts the SM.
   var entries=new List<EsiEntry>();for(var m=1;m<=count[0];m++){objects++;if(objects>4096)yield break;var raw=Coe.Value(station,pdoIndex,(byte)m);if(raw==null||raw.Length!=4)yield break;uint value=U32(raw,0);uint objectIndex=value>>16,sub=(value>>8)&0xFF;int bits=unchecked((int)value&0xFF);if(bits==0)yield break;var objectDescription=Coe.Description(station,(ushort)objectIndex,(byte)sub,0);if(objectDescription?.BitLength is int described&&described!=bits)yield break;
    // Name precedence is the SDO description, then a unique matching ESI entry, then a generated
    // label.
    var exactCandidates=device?.Pdos.SelectMany(p=>p.Entries).Where(e=>e.Index==objectIndex&&e.SubIndex==sub&&e.BitLength==bits).Distinct().ToArray();var exactEntry=exactCandidates?.Length==1?exactCandidates[0]:null;var entryName=objectDescription?.Name.Length>0?objectDescription.Name:exactEntry?.Name??"object 0x"+objectIndex.ToString("X4")+":"+sub;
    // The SDO data type is used only when its bit length agrees with the mapping.
    string dataType; if(objectDescription?.BitLength==bits)dataType=objectDescription.DataType; else dataType=exactEntry?.DataType??"Unknown";
    entries.Add(new(objectIndex,sub,bits,entryName,dataType));}
   // A catalog description fills names and types by position; SDO information still wins entry by
   // entry.
   var description=catalog?.DescribeObservedPdo(device,pdoIndex,sm,entries.ToArray(),unverifiedIdentity);if(description is not null)entries=entries.Select((entry,n)=>{var d=Coe.Description(station,(ushort)entry.Index,(byte)entry.SubIndex,0);var safe=entry with{Name=d?.Name.Length>0?d.Name:description.Entries[n].Name};return safe with{DataType=d?.BitLength==entry.BitLength?d.DataType:description.Entries[n].DataType};}).ToList();
   // An ESI PDO counts as exact only when its non-padding entries match in order by index,
   // subindex and length.
   var exact=device?.Pdos.Where(x=>x.Index==pdoIndex&&x.Entries.Where(e=>e.Index!=0).Count()==entries.Where(e=>e.Index!=0).Count()&&x.Entries.Where(e=>e.Index!=0).Zip(entries.Where(e=>e.Index!=0)).All(pair=>pair.First.Index==pair.Second.Index&&pair.First.SubIndex==pair.Second.SubIndex&&pair.First.BitLength==pair.Second.BitLength)).ToArray();
   var name=description?.Name??(exact?.Length==1?exact[0].Name:"PDO 0x"+pdoIndex.ToString("X4"));
   // Direction follows the index range: 0x16xx is output, 0x1Axx is input.
   descriptions.Add(new EsiPdo(pdoIndex,sm,pdoIndex<0x1A00?"master → slave":"slave → master",false,false,name,[.. entries]){Source=description?.Source,Sha256=description?.Sha256});}
  foreach(var pdo in descriptions)yield return pdo;
 }
 /// <summary>
 /// Registers and Identity are keyed by absolute register or SII byte address.
 /// </summary>
 private sealed class Slave{public readonly Dictionary<int,byte> Registers=[],Identity=[];public uint? PendingWord;public bool EepromReady;public int? Position;}
 /// <summary>Decodes valid PDO-addressed pulses or explicit logical write/read protocol events.</summary>
 public IEnumerable<ProcessValue> Observe(CaptureFrame frame,int session)
 {if(!frame.IsValid)yield break;
  // Configuration is updated from each datagram before it is offered to the mailbox decoder, so
  // register writes in the same frame apply immediately.
  foreach(var d in frame.Datagrams){Configure(frame,d);if(!slaves.TryGetValue(d.Address,out var slave))continue;
   for(var local=0;local<2;local++)
    {var r=Get(slave.Registers,0x800+local*8,7);if(r is null||(r[6]&1)==0)continue;
     // SM0 must carry 0x06 and SM1 0x02 in the low control nibble before traffic through them is
     // treated as mailbox data.
     var configuredDirection=r[4]&0xF;if(configuredDirection!=(local==0?0x06:0x02))continue;
     Coe.Observe(frame,d,session,FrameDecoder.U16(r,0),FrameDecoder.U16(r,2),local==1);}
  }
  // Refreshes the cache so this frame's configuration changes are seen by the decoding below.
  Signals(session);var signals=cachedSignals;
  foreach(var d in frame.Datagrams.Where(d=>d.Command is (byte)EtherCatCommand.LRD or (byte)EtherCatCommand.LWR or (byte)EtherCatCommand.LRW))
  {var start=d.LogicalAddress*8UL;var end=start+(ulong)d.Data.Length*8UL;
   foreach(var s in signals)
   {
     // Logical read/write telegrams carry EtherCAT command semantics.  A master LRW is an output
     // write plus observed input read; its read WKC belongs to the slave read, not the master write.
     bool valid=s.Direction=="slave → master"?
      (d.Command==(byte)EtherCatCommand.LRD||d.Command==(byte)EtherCatCommand.LRW)&&d.WorkingCounter!=0:
      d.Command==(byte)EtherCatCommand.LWR||(d.Command==(byte)EtherCatCommand.LRW&&d.WorkingCounter==0);
     // Signals not fully inside the datagram's data are skipped.
     if(!valid||s.LogicalBit<start||s.LogicalBit+(ulong)s.BitLength>end)continue;
     ulong raw=0;int b=checked((int)(s.LogicalBit-start));
     // Byte-aligned fields are read little-endian. Others are read bit by bit, LSB first, e.g.
     // offset 3, length 2 reads bits 3 and 4 of the first byte.
     if(b%8==0&&s.BitLength%8==0){for(var i=0;i<s.BitLength/8;i++)raw|=(ulong)d.Data[b/8+i]<<(i*8);}
     else for(var i=0;i<s.BitLength;i++)if((d.Data[(b+i)/8]&(1<<((b+i)%8)))!=0)raw|=1UL<<i;
     // Types whose size disagrees with the bit length produce no value.
     if(!Numeric(s.DataType,s.BitLength,raw,out var value))continue;
     // One input telegram can contain many bit fields.  Reuse the immutable raw-label object
     // for unchanged raw words so rendering does not allocate one string per signal per frame.
     if(!rawText.TryGetValue(s,out var previous)||previous.Raw!=raw){var text="0x"+raw.ToString("X");previous=(raw,text);rawText[s]=previous;}
     yield return new ProcessValue(s,value,previous.Text);
   }
  }
 }
 /// <summary>
 /// Succeeds only when the IEC type name's width matches bits. Signed types are sign-extended by
 /// shifting, e.g. INT 0xFFFE gives -2.
 /// </summary>
 internal static bool Numeric(string type,int bits,ulong raw,out double value)
 {value=0;type=type.ToUpperInvariant();var required=type switch{"BOOL"=>1,"BYTE" or "SINT" or "USINT"=>8,"UINT" or "WORD" or "INT"=>16,"DINT" or "REAL" or "UDINT" or "DWORD"=>32,"LINT" or "LWORD" or "ULINT" or "LREAL"=>64,_=>0};if(required!=bits)return false;
  // Non-finite floats are reported as NaN but still return true.
  if(type=="REAL")value=BitConverter.Int32BitsToSingle(unchecked((int)raw));else if(type=="LREAL")value=BitConverter.Int64BitsToDouble(unchecked((long)raw));else if(type is "SINT" or "INT" or "DINT" or "LINT")value=unchecked((long)(raw<<(64-bits))>>(64-bits));else value=raw;if(!double.IsFinite(value))value=double.NaN;return true;}
}
