/*
 * Pairs a neighbouring node with the connector object that links it to this node.
 */
namespace BrisaTec.Ccg
{
    public struct CrucibleNodeConnection
    {
        public CrucibleNode Other;
        public CrucibleNodeConnector Connector;

        public CrucibleNodeConnection(CrucibleNode other, CrucibleNodeConnector connector)
        {
            Other = other;
            Connector = connector;
        }
    }
}
