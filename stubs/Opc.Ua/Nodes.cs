// Stand-in for the OPC Foundation UA .NET stack (OPCFoundation.NetStandard.Opc.Ua, not served here), written from its callers:
// the server's address-space nodes (folders, variables, properties, methods) and their references.
namespace Opc.Ua
{
    public interface ISystemContext { }
    internal sealed class SystemContext : ISystemContext { }

    public interface IReference
    {
        NodeId ReferenceTypeId { get; }
        bool IsInverse { get; }
        NodeId TargetId { get; }
    }

    public sealed class NodeStateReference : IReference
    {
        public NodeStateReference(NodeId referenceTypeId, bool isInverse, NodeId targetId) { ReferenceTypeId = referenceTypeId; IsInverse = isInverse; TargetId = targetId; }
        public NodeId ReferenceTypeId { get; }
        public bool IsInverse { get; }
        public NodeId TargetId { get; }
    }

    public abstract class NodeState
    {
        internal readonly List<NodeState> Children = new List<NodeState>();
        internal readonly List<IReference> References = new List<IReference>();
        internal object Gate;

        protected NodeState(NodeState parent, NodeClass nodeClass) { Parent = parent; NodeClass = nodeClass; }
        public NodeState Parent { get; }
        public NodeClass NodeClass { get; }
        public NodeId NodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public NodeId TypeDefinitionId { get; set; }
        public void AddChild(NodeState child) => Children.Add(child);
        public void AddReference(NodeId referenceTypeId, bool isInverse, NodeId targetId) => References.Add(new NodeStateReference(referenceTypeId, isInverse, targetId));
    }

    public sealed class FolderState : NodeState
    {
        public FolderState(NodeState parent) : base(parent, NodeClass.Object) { }
        public byte EventNotifier { get; set; }
    }

    public class BaseDataVariableState : NodeState
    {
        internal Func<object> Live;
        public BaseDataVariableState(NodeState parent) : base(parent, NodeClass.Variable) { }
        public object Value { get; set; }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; } = ValueRanks.Scalar;
        public byte AccessLevel { get; set; } = AccessLevels.CurrentRead;
        public byte UserAccessLevel { get; set; } = AccessLevels.CurrentRead;
        public StatusCode StatusCode { get; set; }
        public DateTime Timestamp { get; set; }
        public bool Historizing { get; set; }
        public double MinimumSamplingInterval { get; set; }
        /// <summary>Marks the node's changes as reported; clients sample values at their publishing interval.</summary>
        public void ClearChangeMasks(ISystemContext context, bool includeChildren) { }
    }

    public sealed class PropertyState<T> : BaseDataVariableState
    {
        public PropertyState(NodeState parent) : base(parent) { }
        public new T Value { get => (T)base.Value; set => base.Value = value; }
    }

    public delegate ServiceResult GenericMethodCalledEventHandler(ISystemContext context, MethodState method, IList<object> inputArguments, IList<object> outputArguments);

    public sealed class MethodState : NodeState
    {
        PropertyState<Argument[]> mInputs, mOutputs;
        public MethodState(NodeState parent) : base(parent, NodeClass.Method) { }
        public bool Executable { get; set; }
        public bool UserExecutable { get; set; }
        public GenericMethodCalledEventHandler OnCallMethod { get; set; }
        public PropertyState<Argument[]> InputArguments { get => mInputs; set { mInputs = value; AddChild(value); } }
        public PropertyState<Argument[]> OutputArguments { get => mOutputs; set { mOutputs = value; AddChild(value); } }
    }
}
