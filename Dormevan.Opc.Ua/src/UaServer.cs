/*
 * OPC UA server that connects a browser, root node and data source to the standard server by
 * overriding two factory methods. One builds a master node manager around a single custom
 * NodeManager. The other builds a session manager that also receives the data source.
 */
using Opc.Ua;
using Opc.Ua.Server;
using System.Collections.Generic;

namespace Dormevan.Opc.Ua {
  public class UaServer: StandardServer {
    private IOpcBrowser browser;
    private object rootNode;
    private IOpcDataSource2 dataSource;

    public UaServer(
        IOpcBrowser browser,
        object rootNode,
        IOpcDataSource2 dataSource) {
      this.browser = browser;
      this.rootNode = rootNode;
      this.dataSource = dataSource;
    }

    protected override MasterNodeManager CreateMasterNodeManager(
      IServerInternal server,
      ApplicationConfiguration configuration) {
      // create the custom node manager.
      var nodeManager = new NodeManager(
          server,
          browser,
          rootNode,
          dataSource);

      // The list holds only the custom manager, so it is the only node manager passed to
      // MasterNodeManager.
      var nodeManagers = new List<INodeManager> {
          nodeManager
      };

      // create master node manager.
      return new MasterNodeManager(server, configuration, null, nodeManagers.ToArray());
    }

    protected override SessionManager CreateSessionManager(
      IServerInternal server,
      ApplicationConfiguration configuration) {
      return new CustomSessionManager(server, configuration, dataSource);
    }
  }
}
