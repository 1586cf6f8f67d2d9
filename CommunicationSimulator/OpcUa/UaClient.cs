/*
 * Wraps one OPC UA client session for browsing, reading, writing, subscribing and calling methods.
 * ConnectAsync opens the session on the endpoint that exactly matches the configured security
 * settings, and keep-alive callbacks keep the healthy flag current. Node ids travel as strings:
 * Resolve maps them to this session's namespace indexes, and StableId re-expresses them against
 * the session's namespace table. Every operation other than ConnectAsync dereferences the session,
 * so ConnectAsync must succeed first. Method calls take two steps: ReadMethodAsync produces a
 * MethodSignature, and CallMethodAsync parses the text inputs against it.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Threading;

using System.Threading.Tasks;

using Common_DataTypes;

using Opc.Ua;

using Opc.Ua.Client;



namespace CommunicationSimulator.OpcUa;



public sealed class UaClient:IDisposable

{

/// <summary>
/// Result of ReadMethodAsync: stable ids plus the decoded argument metadata. CallMethodAsync
/// expects exactly one text value per entry in Inputs.
/// </summary>
public sealed class MethodSignature

{

public string ObjectId { get; internal set; }

public string MethodId { get; internal set; }

public Argument[] Inputs { get; internal set; }

public Argument[] Outputs { get; internal set; }

}

ISession? session;

Subscription? subscription;

/// <summary>
/// Written from the keep-alive callback and read through Connected, so it is volatile.
/// </summary>
volatile bool healthy;

public Action<string>?Log{get;set;}

public Action<string,DataValue>?ValueChanged{get;set;}

/// <summary>
/// Both conditions must hold: the session reports a connection, and the last keep-alive status was
/// not bad.
/// </summary>
public bool Connected=>(session?.Connected??false)&&healthy;

public string NamespaceNode(string identifier,string namespaceUri)

{

// Builds "nsu=<uri>;s=<identifier>" and maps the URI to this session's namespace index; a null
// mapping becomes an ArgumentException.
var n=ExpandedNodeId.Parse("nsu="+namespaceUri+";s="+identifier);

var node=ExpandedNodeId.ToNodeId(n,session!.NamespaceUris);
return node?.ToString()??throw new ArgumentException("Namespace is not available.");

}

public async Task ConnectAsync(OpcUaSettings settings,string?password=null,string?rootOverride=null,CancellationToken cancellation=default)

{

// Only one session at a time; the field is cleared only by Dispose.
if(session!=null)throw new InvalidOperationException("Disconnect before connecting again.");

settings.Validate(false);

var app=await UaConfiguration.CreateAsync(settings,false,rootOverride).ConfigureAwait(false);

var config=app.ApplicationConfiguration;

using var discovery=await DiscoveryClient.CreateAsync(config,new Uri(settings.Endpoint),EndpointConfiguration.Create(config),0,cancellation).ConfigureAwait(false);

var all=await discovery.GetEndpointsAsync(null,cancellation).ConfigureAwait(false);

// Only endpoints matching both mode and policy qualify, and the highest SecurityLevel wins; with
// no match it throws rather than falling back to a weaker endpoint.
var endpoint=all.Where(e=>e.SecurityMode==UaConfiguration.Mode(settings.Security)&&e.SecurityPolicyUri==UaConfiguration.Policy(settings.Security,settings.SecurityPolicy)).OrderByDescending(e=>e.SecurityLevel).FirstOrDefault()?? throw new InvalidOperationException("The server does not offer the selected security mode and policy ("+settings.Security+" / "+(settings.Security==OpcUaSecurity.None?"None":settings.SecurityPolicy.ToString())+"). No security downgrade was made.");

// A null or empty username gives an anonymous identity; a null password is sent as zero UTF-8
// bytes.
var identity=string.IsNullOrEmpty(settings.Username)?new UserIdentity(new AnonymousIdentityToken()):new UserIdentity(settings.Username,System.Text.Encoding.UTF8.GetBytes(password??""));

var next=await new DefaultSessionFactory(null).CreateAsync(config,new ConfiguredEndpoint(null,endpoint,EndpointConfiguration.Create(config)),false,true,"CommunicationSimulator",60000,identity,null!,cancellation).ConfigureAwait(false);

// Healthy starts true so Connected holds before the first keep-alive arrives.
session=next;healthy=true;

// Recomputed on every keep-alive, so a later good status restores healthy; a bad status only logs
// and does not reconnect.
session.KeepAlive+=(_,e)=>{healthy=!ServiceResult.IsBad(e.Status);if(!healthy)Log?.Invoke("Connection interrupted: "+e.Status+". Disconnect and reconnect to restore the session.");};

Log?.Invoke("Connected: "+endpoint.EndpointUrl+" / "+endpoint.SecurityMode+" / "+endpoint.SecurityPolicyUri);

}

/// <summary>
/// Rejects references to other servers (nonzero ServerIndex) and namespace URIs unknown to this
/// session.
/// </summary>
NodeId Resolve(string text){

var e=ExpandedNodeId.Parse(text);

if(e.ServerIndex!=0)throw new ArgumentException("Remote server references are not supported.");

var n=ExpandedNodeId.ToNodeId(e,session!.NamespaceUris)??throw new ArgumentException("The saved namespace URI is unavailable on this server.");

return n;}

/// <summary>
/// Ids that cannot be mapped to this session are returned in their original text form.
/// </summary>
public string StableId(ExpandedNodeId id){var n=ExpandedNodeId.ToNodeId(id,session!.NamespaceUris);return n==null?id.ToString():NodeId.ToExpandedNodeId(n,session!.NamespaceUris).ToString();}
public async Task<List<ReferenceDescription>> BrowseAsync(string text,CancellationToken cancellation=default)

{

// A single forward browse over hierarchical references and their subtypes, limited to Objects,
// Variables and Methods, with at most 200 references per response.
var r=await session!.BrowseAsync(null,null,200,new BrowseDescriptionCollection{new(){NodeId=Resolve(text),BrowseDirection=BrowseDirection.Forward,ReferenceTypeId=ReferenceTypeIds.HierarchicalReferences,IncludeSubtypes=true,NodeClassMask=(uint)(NodeClass.Object|NodeClass.Variable|NodeClass.Method),ResultMask=(uint)(BrowseResultMask.All)}},cancellation).ConfigureAwait(false);

var first=r.Results[0];if(StatusCode.IsBad(first.StatusCode))throw new ServiceResultException(first.StatusCode);

var refs=new List<ReferenceDescription>(first.References);var cp=first.ContinuationPoint;

try{

// The 10000 cap is checked before each request, so one batch can push the count past it.
while(cp!=null&&cp.Length>0&&refs.Count<10000){

var next=await session.BrowseNextAsync(null,false,new ByteStringCollection{cp},cancellation).ConfigureAwait(false);

// Kept before the status check so the finally block releases the newest continuation point even
// after a throw.
cp= next.Results[0].ContinuationPoint;

if(StatusCode.IsBad(next.Results[0].StatusCode))throw new ServiceResultException(next.Results[0].StatusCode);

refs.AddRange(next.Results[0].References);

}

// Releasing with the flag set to true frees the server-side point whenever the loop stopped early;
// CancellationToken.None lets the release run even after cancellation.
if(cp!=null&&cp.Length>0)Log?.Invoke("Browse truncated at 10000 references.");

}

finally{if(cp!=null&&cp.Length>0)await session.BrowseNextAsync(null,true,new ByteStringCollection{cp},CancellationToken.None).ConfigureAwait(false);}

return refs;

}

public async Task<MethodSignature> ReadMethodAsync(string objectId,string methodId,CancellationToken cancellation=default)

{

if(!Connected)throw new InvalidOperationException("Connect the OPC UA client first.");

var method=Resolve(methodId);

// Results are read by position: 0 is NodeClass, 1 is UserExecutable, 2 is Executable.
var r=await session!.ReadAsync(null,0,TimestampsToReturn.Neither,new ReadValueIdCollection{new(){NodeId=method,AttributeId=Attributes.NodeClass},new(){NodeId=method,AttributeId=Attributes.UserExecutable},new(){NodeId=method,AttributeId=Attributes.Executable}},cancellation).ConfigureAwait(false);

foreach(var v in r.Results)if(StatusCode.IsBad(v.StatusCode))throw new ServiceResultException(v.StatusCode);

if(Convert.ToInt32(r.Results[0].Value,System.Globalization.CultureInfo.InvariantCulture)!=(int)NodeClass.Method)throw new ArgumentException("Select a Method node.");

// Both flags must be exactly boolean true; false, null or a non-boolean value rejects the method.
if(r.Results[1].Value is not true||r.Results[2].Value is not true)throw new InvalidOperationException("The method is not executable for this session.");

var owner=StableId(Resolve(objectId));

var target=StableId(method);

// The method's child properties carry its argument lists.
var properties=await BrowseAsync(target,cancellation).ConfigureAwait(false);

async Task<Argument[]>Complete(string name)

{

// Only namespace-0 browse names match. A missing property means the method has no such arguments.
var p=properties.FirstOrDefault(p=>p.BrowseName.NamespaceIndex==0&&p.BrowseName.Name==name);

if(p==null)return Array.Empty<Argument>();

var value=await ReadAsync(StableId(p.NodeId),cancellation).ConfigureAwait(false);

if(StatusCode.IsBad(value.StatusCode))throw new ServiceResultException(value.StatusCode);

// A value that is not an Argument array, has more than 256 entries or contains a null entry is
// rejected.
return ExtensionObject.ToArray(value.Value,typeof(Argument))is Argument[] a&&a.Length<=256&&!a.Any(arg=>arg==null)?a:throw new InvalidOperationException("Invalid or oversized method argument metadata.");

}

return new MethodSignature{ObjectId=owner,MethodId=target,Inputs=await Complete("InputArguments").ConfigureAwait(false),Outputs=await Complete("OutputArguments").ConfigureAwait(false)};

}

/// <summary>
/// The type tree maps derived data types to their built-in base type.
/// </summary>
public Opc.Ua.BuiltInType ArgumentType(Argument argument)=>Opc.Ua.TypeInfo.GetBuiltInType(argument.DataType,session!.TypeTree);

object ParseMethodScalar(Opc.Ua.BuiltInType type,string text)

{

// A built-in type whose name matches an OpcUaValueType member uses the shared parser. Otherwise
// NodeIds are resolved against the session, StatusCodes are read as invariant unsigned decimals,
// and any other type throws.
if(Enum.TryParse<OpcUaValueType>(type.ToString(),out var scalar))return UaConfiguration.Parse(scalar,text);

return type switch

{

Opc.Ua.BuiltInType.NodeId=>Resolve(text),

Opc.Ua.BuiltInType.ExpandedNodeId=>ExpandedNodeId.Parse(text),

Opc.Ua.BuiltInType.StatusCode=>new StatusCode(uint.Parse(text,System.Globalization.CultureInfo.InvariantCulture)),

_=>throw new NotSupportedException("Unsupported method input type: "+type+". Custom structures require a type-specific encoder.")

};

}

public object ParseMethodArgument(Argument argument,string text)

{

var type=ArgumentType(argument);

// Scalars take the text directly; rank 1 expects a JSON array.
if(argument.ValueRank==ValueRanks.Scalar)return ParseMethodScalar(type,text);

if(argument.ValueRank!=1)throw new NotSupportedException("Method inputs support scalar values or one-dimensional arrays; declared rank is "+argument.ValueRank+".");

using var document=System.Text.Json.JsonDocument.Parse(text);

if(document.RootElement.ValueKind!=System.Text.Json.JsonValueKind.Array||document.RootElement.GetArrayLength()>65536)throw new ArgumentException("Enter a JSON array with at most 65536 elements.");

var length=document.RootElement.GetArrayLength();

// A declared first dimension of 0 allows any length; any other value must equal the array length
// exactly.
if(argument.ArrayDimensions?.Count>0&&argument.ArrayDimensions[0]!=0&&argument.ArrayDimensions[0]!=(uint)length)throw new ArgumentException("Array length must match the declared method dimension.");

var values=Array.CreateInstance(Opc.Ua.TypeInfo.GetSystemType(type,ValueRanks.Scalar)??throw new NotSupportedException("Unsupported array element type."),length);

var i=0;

// String items pass their unescaped value, other items their raw JSON, so [1,"a"] hands "1" and
// "a" to ParseMethodScalar.
foreach(var item in document.RootElement.EnumerateArray())values.SetValue(ParseMethodScalar(type,item.ValueKind==System.Text.Json.JsonValueKind.String?item.GetString()??"":item.GetRawText()),i++);

return values;

}

public async Task<CallMethodResult> CallMethodAsync(MethodSignature signature,string[] values,CancellationToken cancellation=default)

{

if(!Connected)throw new InvalidOperationException("Connect the OPC UA client first.");

// A null entry in values is later treated as empty text.
if(signature==null||values==null||values.Length!=signature.Inputs.Length)throw new ArgumentException("Load the method and provide every input argument.");

var inputs=new VariantCollection();

for(var i=0;i<values.Length;i++)

{

// Parse errors are rethrown with the 1-based input position and argument name; other exception
// types propagate unchanged.
try{inputs.Add(new Variant(ParseMethodArgument(signature.Inputs[i],values[i]??"")));}

catch(Exception e) when(e is ArgumentException||e is FormatException||e is OverflowException||e is NotSupportedException||e is System.Text.Json.JsonException)

{throw new ArgumentException("Input "+(i+1)+" ("+signature.Inputs[i].Name+"): "+e.Message,e);}

}

// The stored stable ids are resolved again against the current namespace table.
var response=await session!.CallAsync(null,new CallMethodRequestCollection{new(){ObjectId=Resolve(signature.ObjectId),MethodId=Resolve(signature.MethodId),InputArguments=inputs}},cancellation).ConfigureAwait(false);

if(response.Results.Count!=1)throw new InvalidOperationException("Server returned an unexpected method result count.");

return response.Results[0];

}

public Task<DataValue>ReadAsync(string id,CancellationToken cancellation=default) =>session!.ReadValueAsync(Resolve(id),cancellation);

public async Task<OpcUaValueType>ReadValueTypeAsync(string id,CancellationToken cancellation=default)

{

var node=Resolve(id);

// Results are read by position: 0 is DataType, 1 is ValueRank.
var r=await session!.ReadAsync(null,0,TimestampsToReturn.Neither,new ReadValueIdCollection{new(){NodeId=node,AttributeId=Attributes.DataType},new(){NodeId=node,AttributeId=Attributes.ValueRank}},cancellation).ConfigureAwait(false);

if(r.Results.Count!=2)throw new InvalidOperationException("Unexpected type metadata result count.");

foreach(var v in r.Results)if(StatusCode.IsBad(v.StatusCode))throw new ServiceResultException(v.StatusCode);

if(r.Results[1].Value is not int rank||rank!=ValueRanks.Scalar)throw new NotSupportedException("Automatic writes require a declared scalar type; arrays and flexible ranks are not supported.");

// Only numeric namespace-0 type ids count. For example, i=6 casts to BuiltInType.Int32 and is
// accepted if OpcUaValueType defines Int32. An id that is not a built-in type casts to a number
// whose name is just digits, which TryParse still accepts, so IsDefined rejects it.
return r.Results[0].Value is NodeId t&&t.NamespaceIndex==0&&t.IdType==IdType.Numeric&&Enum.TryParse<OpcUaValueType>(((Opc.Ua.BuiltInType)(uint)t.Identifier).ToString(),out var value)&&Enum.IsDefined(value)?value:throw new NotSupportedException("The server declares a custom or unsupported type. Select a supported scalar type manually only if appropriate for this node.");

}

public async Task<StatusCode>WriteAsync(string id,OpcUaValueType type,string text,CancellationToken cancellation=default)

{

// The text is parsed with the caller-chosen type, not the server's declared type.
var r=await session!.WriteAsync(null,new WriteValueCollection{new(){NodeId=Resolve(id),AttributeId=Attributes.Value,Value=new(new Variant(UaConfiguration.Parse(type,text)))}},cancellation).ConfigureAwait(false);

// Returns the per-node status instead of throwing, so a bad write surfaces only through this
// value.
return r.Results[0];

}

public async Task SubscribeAsync(IEnumerable<OpcUaWatchDefinition> watches,int milliseconds,CancellationToken cancellation=default)

{

// Any existing subscription is deleted on the server, removed from the session and disposed before
// the new one is built.
if(subscription!=null){await subscription.DeleteAsync(true,cancellation).ConfigureAwait(false);await session!.RemoveSubscriptionAsync(subscription,cancellation).ConfigureAwait(false);subscription.Dispose();subscription=null;}

var s=new Subscription(session!.DefaultSubscription,false){PublishingInterval=milliseconds,PublishingEnabled=true,MaxNotificationsPerPublish=1000};

// Watches beyond the first 1000 are ignored. Each item samples at the publishing interval and
// keeps 10 queued values, dropping the oldest.
foreach(var w in watches.Take(1000))

{

// Captured per item so ValueChanged reports the caller's original id string, not the resolved
// NodeId.
var key=w.NodeId;

var item=new MonitoredItem(s.DefaultItem,false,false){StartNodeId=Resolve(key),AttributeId=Attributes.Value,SamplingInterval=milliseconds,QueueSize=10,DiscardOldest=true,DisplayName=key};

item.Notification+=(sender,_)=>{foreach(var v in sender.DequeueValues())ValueChanged?.Invoke(key,v);};s.AddItem(item);

}

// Added before CreateAsync. On failure it is removed and disposed, and subscription stays null
// because the old one is already gone.
session!.AddSubscription(s);

try

{

await s.CreateAsync(cancellation).ConfigureAwait(false);

subscription=s;

// Failures of individual items are only logged; the subscription is still kept.
foreach(var item in s.MonitoredItems)if(ServiceResult.IsBad(item.Status.Error))Log?.Invoke(item.DisplayName+": "+item.Status.Error);

}

catch{await session.RemoveSubscriptionAsync(s,CancellationToken.None).ConfigureAwait(false);s.Dispose();throw;}

}

public void Dispose(){

// Fields are cleared first so Connected turns false immediately. The remote close runs
// synchronously, and its failures are logged while the subscription and session are still disposed
// locally.
var s=session;session=null;healthy=false;

try{s?.CloseAsync(default).GetAwaiter().GetResult();}

catch(Exception e){Log?.Invoke("Remote session close failed; releasing local resources: "+e.Message);}

finally

{

subscription?.Dispose();subscription=null;

s?.Dispose();

}

}

}
