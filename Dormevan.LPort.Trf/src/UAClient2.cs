/*
 * Runs one request against an OPC UA server per call. ConnectAsync loads the client configuration,
 * sets up logging, checks the application certificate and opens a session through UAClient. It
 * then hands that session to a ClientAction such as Browse, DaRequest or HdaRequest, and
 * disconnects. Browse builds an Item tree from the Objects folder by recursive hierarchical
 * browsing, then reads every node in one batch to mark variables of supported types as DA items.
 * DaRequest reads current values and HdaRequest reads raw history; both turn values into
 * invariant-culture strings, and each action works only on the session it is given.
 */
using Microsoft.Extensions.Logging;

using TorteBex.Library;

using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;

using Serilog;
using Serilog.Events;

using Dormevan.LPort.Protocol;

namespace Dormevan.LPort.Trf;

public static class UAClient2
{
    /// <summary>
    /// ConnectAsync calls this with the open session, and the Response it returns is what
    /// ConnectAsync returns; Browse, DaRequest and HdaRequest all match it.
    /// </summary>
    public delegate Dormevan.LPort.Protocol.Response ClientAction(Session session,
        Dormevan.LPort.Protocol.Request request);

    /// <summary>
    /// Returns null when the session cannot be opened, because the action then never runs.
    /// Configuration and certificate failures surface as exceptions instead, since only UAClient's
    /// connect step catches and logs.
    /// </summary>
    public static async Task<Dormevan.LPort.Protocol.Response> ConnectAsync(string url,
        Dormevan.LPort.Protocol.Request request,
        ClientAction action,
        Action<int> onBytesSent,
        Action<int> onBytesRecv)
    {
        Dormevan.LPort.Protocol.Response response = null;

        // Used both as the application name and as the logging category passed to
        // ConfigureLogging.
        var applicationName = "ConsoleReferenceClient";
        string fullName = "Dormevan.UaClient";

        // Parsing here makes a malformed url throw before any configuration is loaded; its string
        // form is what UAClient receives.
        Uri serverUrl = new Uri( url );

        // The application name and config section name are used to
        // select the correct configuration when multiple client applications are being debugged
        ApplicationInstance application = new ApplicationInstance
                                          {
                                              ApplicationName = applicationName,
                                              // the type of the application instance.
                                              ApplicationType = ApplicationType.Client,
                                              // the name of the configuration section. This name defined the 
                                              // file name the location of the configuration file.
                                              ConfigSectionName = fullName
                                          };

        var config =
            await application.LoadApplicationConfiguration(false);

        // setup the logger
        ConfigureLogging(config,
            applicationName,
            false,
            LogLevel.Information);

        // A missing or invalid certificate stops the call with an exception, so no connection is
        // tried without one.
        bool haveAppCertificate = await application.CheckApplicationInstanceCertificate(false, 0).ConfigureAwait(false);
        
        if (!haveAppCertificate)
        {
            throw new Exception("Application instance certificate invalid!");
        }

        // UAClient subscribes to the configuration's certificate validator in its constructor, and
        // disposing it at the end of the using block unsubscribes again, so repeated calls do not
        // pile up handlers.
        UAClient uaClient = new UAClient(application.ApplicationConfiguration,
            ClientBase.ValidateResponse);

        using (uaClient)
        {
            // The last argument asks for a secured endpoint, and the two byte callbacks are
            // attached to the new session's transport channel.
            bool connected = await uaClient.ConnectAsync(serverUrl.ToString(), onBytesSent, onBytesRecv, true);

            if (!connected)
            {
                TraceHlp2.AddMessage(
                    "Could not connect to server! Retry in 10 seconds or Ctrl-C to quit.");
            }
            else
            {
                TraceHlp2.AddMessage("Connected!");

                // If the action throws, Disconnect is skipped, but leaving the using block still
                // disposes uaClient and with it the session.
                response = action(uaClient.Session, request);

                // Disconnect closes the session and clears the field, so the dispose at the end of
                // the using block finds no session left.
                uaClient.Disconnect();
            }
        }

        TraceHlp2.AddMessage( "Client stopped.");

        return response;
    }

    /// <summary>
    /// The tree is built first and its items are typed in a second pass by UpdateProps. The
    /// server's current time from ServerStatus becomes the response TimeStamp.
    /// </summary>
    public static Dormevan.LPort.Protocol.Response Browse(Session session,
        Dormevan.LPort.Protocol.Request request)
    {
        Dormevan.LPort.Protocol.Response response =
            new Dormevan.LPort.Protocol.Response();

        TraceHlp2.AddMessage("========== Browse ===========");

        response.ConfigResponse =
            new Dormevan.LPort.Protocol.Config
            {
                Items = BrowseTree( session, 
                    ObjectIds.ObjectsFolder),
            };

        UpdateProps( session, response.ConfigResponse.Items);

        TraceHlp2.AddMessage( "========== Browse done ===========");

        // The ServerStatus variable is read as a ServerStatusDataType, and its CurrentTime is
        // taken as the time of this browse.
        response.TimeStamp =
                ( session.ReadValue(
                    VariableIds.Server_ServerStatus,
                        typeof(ServerStatusDataType)) as ServerStatusDataType).CurrentTime;

        return response;
    }

    /// <summary>
    /// Logs each item with its Id, parents before children, indenting two spaces per level; level 3
    /// gives six leading spaces.
    /// </summary>
    static void PrintTree( Item[] items, int level)
    {
        var space = new string( ' ', level * 2);

        foreach( var configItem in items)
        {
            TraceHlp2.AddMessage( "{0}{1} {2}", space, configItem.Name, configItem.Id);
            
            PrintTree( configItem.Children, level + 1);
        }
    }

    /// <summary>
    /// Takes the numeric identifier of a DataType NodeId as a built-in type, e.g. i=11 gives
    /// BuiltInType.Double and so "double". String, GUID or opaque ids, and any unlisted type, give
    /// null, which leaves the item untyped.
    /// </summary>
    static string DataTypeToValueType( NodeId t)
    {
        if( t.IdType != IdType.Numeric)
            return null;

        switch( (BuiltInType)(uint)t.Identifier)
        {
            case BuiltInType.Int32: return "int";
            case BuiltInType.UInt32: return "uint";
            case BuiltInType.Int64: return "long";
            case BuiltInType.UInt64: return "ulong";
            case BuiltInType.Float: return "float";
            case BuiltInType.Double: return "double";
            case BuiltInType.String: return "string";
            case BuiltInType.Boolean: return "bool";
            case BuiltInType.DateTime: return "dateTime";
            case BuiltInType.ByteString: return "byte[]";

            default: return null;
        }
    }

    /// <summary>
    /// All ids go into a single ReadNodes call rather than one call per item, and the results are
    /// matched back to items purely by position.
    /// </summary>
    static void UpdateProps( Session session, Item[] children)
    {
        var nids = new List<NodeId>();
        CollectNodeIds( ref nids, children);

        TraceHlp2.AddMessage( "==== will read {0} items ====", nids.Count);

        session.ReadNodes( nids, out IList<Node> nodes, out IList<ServiceResult> errs, true);

        TraceHlp2.AddMessage( "==== {0} nodes, {1} errors ====", nodes.Count, errs.Count);

        // Nodes come back in CollectNodeIds order. A variable of a supported DataType becomes a DA item
        // with that value type, and with history reads when its AccessLevel allows them.
        var index = 0;
        // index is shared by every recursive call, so this walk must visit items in exactly the
        // order CollectNodeIds added them, parent before children; changing one traversal without
        // the other would pair items with another node's attributes.
        void Update( Item[] items)
        {
            foreach( var item in items)
            {
                // A node that is not a VariableNode, or whose DataType maps to null, leaves the
                // item's Kind and ValueType unchanged; the index still advances, so later items
                // stay aligned.
                if( nodes[index++] is VariableNode variable && DataTypeToValueType( variable.DataType) is string valueType)
                {
                    item.Kind = ItemKind.Da;
                    item.ValueType = valueType;
                    // HistoryRead is one bit in AccessLevel, so it is tested with a mask; without
                    // it, Operations are left as they were.
                    if( (variable.AccessLevel & AccessLevels.HistoryRead) != 0)
                        item.Operations = ItemOperation.HistoryRead;
                }

                Update( item.Children);
            }
        }

        Update( children);
    }

    /// <summary>
    /// Adds ids in pre-order: an item, then all of its descendants, then its next sibling.
    /// NodeId.Parse throws on an Id that is not a valid NodeId string, which aborts the whole
    /// Browse.
    /// </summary>
    static void CollectNodeIds( ref List<NodeId> nids, Item[] children)
    {
        foreach( var item in children)
        {
            var nid = NodeId.Parse( item.Id);

            nids.Add( nid);

            CollectNodeIds( ref nids, item.Children);
        }
    }

    /// <summary>
    /// Name comes from the reference's DisplayName, and Id from the string form of its node id,
    /// which CollectNodeIds later parses back.
    /// </summary>
    static Item RefDescToItem(Session session, ReferenceDescription x, Item[] children)
    {
        TraceHlp2.AddMessage("== {0}", x.NodeId.ToString());

        return new Item
        {
            Name = x.DisplayName.ToString(),
            Id = x.NodeId.ToString(),
            Children = children,
        };
    }

    /// <summary>
    /// Builds one Item per hierarchical reference from nodeId, recursing into each target first, so
    /// a parent Item is created with its children already complete.
    /// </summary>
    static Item[] BrowseTree(Session session, NodeId nodeId, int level = 0)
    {
        var browser = new Browser(session)
        {
            ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences
        };

        // This depth limit is what ends recursion if hierarchical references loop back. The call
        // at level 65 returns no items, so items from at most 65 levels (0 through 64) appear
        // below the Objects folder.
        if (level > 64)
        {
            TraceHlp2.AddMessage("========== Config depth exceeded ===========");
            return new Item[0];
        }

        var refs = browser.Browse(nodeId);

        return refs.Select(x =>
            {
                // The reference target is an ExpandedNodeId; converting it with the session's
                // namespace table gives the NodeId that the next browse needs.
                var chl = BrowseTree(session, x.NodeId.ToNodeId(session.NamespaceUris),
                    level + 1);

                return RefDescToItem(session, x, chl);
            })
            .ToArray();
    }

    /// <summary>
    /// Builds a Serilog logger and installs it as the OPC UA stack's logger, under the category
    /// given as context.
    /// </summary>
    public static void ConfigureLogging(
        ApplicationConfiguration configuration,
        string context,
        bool logConsole,
        LogLevel consoleLogLevel)
    {
        var loggerConfiguration = new LoggerConfiguration()
            .Enrich.FromLogContext();

        if (logConsole)
        {
            // The cast relies on LogLevel and Serilog's LogEventLevel sharing the same numbers,
            // from Trace/Verbose at 0 to Critical/Fatal at 5.
            loggerConfiguration = loggerConfiguration.WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                restrictedToMinimumLevel: (LogEventLevel)consoleLogLevel
            );
        }

        // Fixed at Information, so the file sink records Information and above. With the call in
        // ConnectAsync, console output is off and the file is the only sink.
        LogLevel fileLogLevel = LogLevel.Information;

        string logFileName = configuration.TraceConfiguration.OutputFilePath;
        // If the trace configuration has no output path, no file sink is added.
        if (!string.IsNullOrWhiteSpace(logFileName))
        {
            // Each file is capped at 1 GiB (1024*1024*1024 bytes). When a file is full a new one
            // is started and only the 31 newest are kept; timestamps are written in UTC.
            loggerConfiguration = loggerConfiguration.WriteTo.File(
                new Serilog.Templates.ExpressionTemplate(
                    "{UtcDateTime(@t):yyyy-MM-dd HH:mm:ss.fff} [{@l:u3}] {@m}\n{@x}"),
                Utils.ReplaceSpecialFolderNames(logFileName),
                restrictedToMinimumLevel: (LogEventLevel)fileLogLevel,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                buffered: false,
                shared: false,
                flushToDiskInterval: null,
                rollingInterval: RollingInterval.Infinite,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 31
            );
        }

        // Serilog's own minimum defaults to Information, so it is lowered to Verbose only when a
        // sink asks for less; each sink still filters at its own restrictedToMinimumLevel.
        if (
            (fileLogLevel < LogLevel.Information) ||
            (consoleLogLevel < LogLevel.Information)
        )
        {
            loggerConfiguration.MinimumLevel.Verbose();
        }

        var logger = loggerConfiguration.CreateLogger();

        // The factory passes Trace and above, so Serilog alone decides what is written. dispose
        // false keeps the logger alive if the factory is disposed.
        var factory = LoggerFactory.Create(
            builder => builder.AddSerilog(
                logger: logger,
                dispose: false).SetMinimumLevel(LogLevel.Trace));

        Utils.SetLogger(factory.CreateLogger(context));
    }

    /// <summary>
    /// Reads the current values of all requested items in one call and pairs them with the
    /// requested items by position.
    /// </summary>
    public static Dormevan.LPort.Protocol.Response DaRequest(Session session,
        Dormevan.LPort.Protocol.Request request)
    {
        var response = new Dormevan.LPort.Protocol.Response();

        var nodeIds = new List<NodeId>(request.DaRequest.Items.Length);
        
        foreach (var item in request.DaRequest.Items)
        {
            nodeIds.Add(NodeId.Parse(item.Id));
            TraceHlp2.AddMessage("=== Will read {0}", item.Id);
        }

        session.ReadValues( nodeIds, out DataValueCollection values, out IList<ServiceResult> errors);

        response.DaResponse =
            new Dormevan.LPort.Protocol.DaResponse()
            {
                ItemValues = request.DaRequest.Items.Zip(values)
                    .Select(
                        x => new global::Dormevan.LPort.Protocol.DaItemValue
                        {
                            // Zip stops at the shorter sequence. Each value becomes an
                            // invariant-culture string, a null Value becomes an empty string
                            // through Convert.ToString, and every item carries the same
                            // ValueQuality of 192.
                            Id = x.First.Id,
                            Value = Convert.ToString(x.Second.Value, System.Globalization.CultureInfo.InvariantCulture),
                            ValueQuality = 192
                        })
                    .ToArray()
            };

        return response;
    }

    /// <summary>
    /// Each HdaItemRequest gets its own raw history read between its start and end times, with
    /// bounding values requested. The records of all requests end up in one HdaResponse, in request
    /// order.
    /// </summary>
    public static Dormevan.LPort.Protocol.Response HdaRequest(Session session, 
        Dormevan.LPort.Protocol.Request request)
    {
        TraceHlp2.AddMessage("==== HDA RQ ====");
        var response = new Dormevan.LPort.Protocol.Response();

        foreach( var itemRequest in request.HdaItemRequests)
        {
            TraceHlp2.AddMessage("===== Will read {0} {1} {2} {3} =====", 
                itemRequest.RequestId, itemRequest.ItemId, itemRequest.StartTime, 
                        itemRequest.EndTime);

            // IsReadModified false asks for raw values rather than modified ones, and ReturnBounds
            // true adds values at the edges of the range.
            var details = new ReadRawModifiedDetails
            {
                StartTime = itemRequest.StartTime,
                EndTime = itemRequest.EndTime,
                IsReadModified = false,
                ReturnBounds = true,
            };

            // Only one node is read at a time, so results[0] is always this item's result.
            var nodesToRead = new HistoryReadValueIdCollection()
            {
                new HistoryReadValueId()
                {
                    NodeId = NodeId.Parse(itemRequest.ItemId),
                }
            };

            var recs = new List<global::Dormevan.LPort.Protocol.HdaRecord>();

            // A server that returns the range in parts gives a continuation point for the next part.
            do
            {
            // Passing false for releasing continuation points keeps the server's continuation
            // point, so the next loop pass can fetch the following part.
            session.HistoryRead(null,
                                new ExtensionObject(details),
                                TimestampsToReturn.Both,
                                false,
                                nodesToRead,
                                out HistoryReadResultCollection results,
                                out DiagnosticInfoCollection diagnosticInfos);

            // Results whose body is not HistoryData are skipped instead of failing the cast.
            foreach (var unionValues in results
                .Select(x=> x.HistoryData.Body as global::Opc.Ua.HistoryData)
                    .Where( x=> x != null)
                        .Select( x => x.DataValues))
            {
                foreach (var dataValue in unionValues)
                {
                    // Records use the source timestamp, even though both timestamps are requested.
                    // A bound the server has no value for comes as a Bad null and stays Bad (quality 0).
                    var hr = new global::Dormevan.LPort.Protocol.HdaRecord(itemRequest.ItemId, 
                        dataValue.SourceTimestamp,
                        dataValue.Value == null ? null : Convert.ToString(dataValue.Value, System.Globalization.CultureInfo.InvariantCulture),
                        StatusCode.IsBad(dataValue.StatusCode) ? 0 : null)
                    { RequestId = itemRequest.RequestId};

                    recs.Add(hr);
                }
            }
            // Copying the point into the request makes the next HistoryRead continue where this
            // one stopped; a null or empty point ends the loop.
            nodesToRead[0].ContinuationPoint = results[0].ContinuationPoint;
            }
            while (nodesToRead[0].ContinuationPoint is { Length: > 0 });

            TraceHlp2.AddMessage("===== Returning {0} HDA items =====", recs.Count);

            response.HdaResponse = new global::Dormevan.LPort.Protocol.HdaResponse
            {
                // Records from earlier item requests are kept and this item's records are
                // appended. Before the first request HdaResponse is null and the empty collection
                // supplies the start; with no requests it stays null.
                Records = (response.HdaResponse?.Records ?? []).Concat(recs).ToArray(),
            };
        }
        
        return response;
    }
}
