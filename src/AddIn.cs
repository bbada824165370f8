/*
 * Implements the SOLIDWORKS add-in entry points. ConnectToSW builds a UI-thread dispatcher, a pipe
 * server whose name carries the process id, a document watcher and, when it can, a task pane that
 * hosts the web app. DisconnectFromSW tears these down again. Each pipe request goes to Handle,
 * which runs it through the dispatcher, checks its parameters, forwards it to a reader, editor or
 * modeler class, and attaches a fresh warnings list to most results. State and selection are
 * pushed to the client when the watcher fires, when a client connects and after calls that change
 * documents. Handle and the push methods check the shared fields first, so calls that arrive after
 * disconnect either throw or do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace OblaRo.SolidWorks.AddIn
{
    /// <summary>
    /// OblaRo SOLIDWORKS add-in (.NET 4.8, COM). Hosts the OblaRo web app in a task pane and bridges
    /// the app's local pipe to the live SOLIDWORKS session. All SOLIDWORKS work runs on the STA UI thread.
    /// </summary>
    [ComVisible(true), Guid("7D51B3FD-F938-4E2E-AA1F-6DCA250C5A0F"), ProgId("OblaRo.SolidWorks.AddIn")]
    public sealed class AddIn : ISwAddin
    {
        /// <summary>
        /// Used by CreatePane only when the environment variable it reads is unset, empty or
        /// whitespace.
        /// </summary>
        public const string DefaultWebUrl = "https://app.oblaro.example/app";

        /// <summary>
        /// The host application object. It is set in ConnectToSW and released and nulled in
        /// DisconnectFromSW. Handle and the push methods read it and bail out while it is null.
        /// </summary>
        private SldWorks _sw;
        /// <summary>
        /// Dispatcher that every request runs through. It is created before the pipe, because
        /// Handle starts calling it as soon as the pipe is serving.
        /// </summary>
        private UiThread _ui;
        /// <summary>
        /// Server for the client connection. Handle is its request callback and OnClientChanged its
        /// connect callback. It also carries outgoing notifications.
        /// </summary>
        private PipeServer _pipe;
        /// <summary>
        /// Watches the host and calls PushSelection and PushState. It is disposed first on
        /// disconnect, so no pushes start while the rest is torn down.
        /// </summary>
        private DocWatcher _watcher;
        /// <summary>
        /// Control that hosts the web page. It stays null whenever the pane failed to start, and
        /// pane.navigate checks for that.
        /// </summary>
        private PaneControl _pane;
        /// <summary>
        /// The host's task pane view that shows _pane.
        /// </summary>
        private TaskpaneView _taskpane;

        /// <summary>
        /// The order of steps matters. The callback info is registered first, then _ui is built,
        /// because the pipe's Handle callback needs it. The pipe exists before the watcher, whose
        /// callbacks notify through it. The pane is created last, because its ready callback
        /// notifies through _pipe. Returning false tells the host the load failed.
        /// </summary>
        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            try
            {
                Log.Write("ConnectToSW " + Assembly.GetExecutingAssembly().GetName().Version);
                _sw = (SldWorks)ThisSW;
                // Registers this object with the host under the given cookie, so the host can call
                // back into the add-in.
                _sw.SetAddinCallbackInfo2(0, this, Cookie);
                _ui = new UiThread();

                // The process id keeps pipe names distinct between host processes. For example,
                // pid 4120 gives the fixed prefix followed by 4120. A client must know the pid to
                // build the name.
                var pid = System.Diagnostics.Process.GetCurrentProcess().Id;
                _pipe = new PipeServer("oblaro-solidworks-" + pid, Handle, OnClientChanged);
                _pipe.Start();

                // The watcher gets the two push methods as callbacks. They do nothing until a
                // client is connected, so starting the watcher before any client connects is
                // harmless.
                _watcher = new DocWatcher(_sw, PushSelection, PushState);
                _watcher.Start();

                // If the task pane cannot start, the add-in still serves the pipe.
                try { CreatePane(); }
                catch (Exception e)
                {
                    Log.Write("the OblaRo pane could not start; the add-in works without it: " + e);
                    // Removes a task pane view that was created before the failure, so no empty
                    // pane stays in the host. Errors from that cleanup are ignored.
                    try { _taskpane?.DeleteView(); } catch { }
                    // Nulling both fields makes pane.navigate report that no pane is open, and
                    // makes DisconnectFromSW skip them.
                    _taskpane = null; _pane = null;
                }
                Log.Write("connected, pipe oblaro-solidworks-" + pid);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("ConnectToSW failed: " + ex);
                // Any failure before the pane step ends here. Fields set up to that point are left
                // as they are.
                return false;
            }
        }

        /// <summary>
        /// Each dispose sits in its own try, so one failing component does not stop the others from
        /// being released. Watcher and pipe go first, which stops new pushes and requests. The pane
        /// and the dispatcher go after that.
        /// </summary>
        public bool DisconnectFromSW()
        {
            Log.Write("DisconnectFromSW");
            try { _watcher?.Dispose(); } catch (Exception e) { Log.Write("watcher dispose: " + e.Message); }
            try { _pipe?.Dispose(); } catch (Exception e) { Log.Write("pipe dispose: " + e.Message); }
            try { _taskpane?.DeleteView(); } catch (Exception e) { Log.Write("task pane delete: " + e.Message); }
            try { _pane?.Dispose(); } catch (Exception e) { Log.Write("pane dispose: " + e.Message); }
            try { _ui?.Dispose(); } catch { }
            // After this, Handle throws its shutting-down error, and PushState and PushSelection
            // return at once, for any call still in flight.
            _watcher = null; _pipe = null; _taskpane = null; _pane = null; _ui = null;
            // Releasing the host object (only a COM wrapper can be released, as in
            // AssemblyReader.Release) and collecting twice lets the runtime wrappers of host
            // objects be finalized before unload. The second pass frees objects whose finalizers
            // ran in the first.
            if (_sw != null && Marshal.IsComObject(_sw)) Marshal.ReleaseComObject(_sw);
            // Nulled whether or not it was a COM object, so no method keeps using the released
            // reference.
            _sw = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return true;
        }

        /// <summary>
        /// Builds the pane. It creates the task pane view, builds the control for the chosen URL,
        /// attaches the control by its window handle, sizes it and shows it. Any exception here is
        /// caught by ConnectToSW, which then removes the partial pane.
        /// </summary>
        private void CreatePane()
        {
            var addinDir = System.IO.Path.GetDirectoryName(typeof(AddIn).Assembly.Location);
            // Six icon paths, one per size in the list below. Each is a PNG in an icons folder
            // next to the add-in assembly, with its pixel size in the file name, from 20 to 128.
            var icons = new string[6];
            var sizes = new[] { 20, 32, 40, 64, 96, 128 };
            for (var i = 0; i < sizes.Length; i++)
                icons[i] = System.IO.Path.Combine(addinDir, "icons", "oblaro-" + sizes[i] + ".png");
            // The returned view is stored before anything else can fail, so ConnectToSW's cleanup
            // can delete it.
            _taskpane = _sw.CreateTaskpaneView3(icons, "OblaRo");
            var url = Environment.GetEnvironmentVariable("OBLARO_WEB_URL");
            // The callback runs later, after the page has loaded. It uses _pipe?. because by then
            // the pipe may already be disposed and nulled.
            _pane = new PaneControl(string.IsNullOrWhiteSpace(url) ? DefaultWebUrl : url,
                () =>
                {
                    // Called once the page has loaded: tells the client that the pane is ready.
                    _pipe?.Notify("pane.ready", null);
                });
            // The next line passes the handle's numeric value to the host, so the handle must
            // exist before that call.
            _ = _pane.Handle;                                           // create the control's handle
            // The result is only logged. A false result does not stop the rest of the setup.
            var shown = _taskpane.DisplayWindowFromHandlex64(_pane.Handle.ToInt64());
            Log.Write("task pane shown: " + shown);
            _pane.FitToHost();
            // A failed ShowView is only logged, so the pane stays created and attached even if it
            // is not brought into view.
            try { _taskpane.ShowView(); } catch (Exception e) { Log.Write("task pane ShowView: " + e.Message); }
        }

        /// <summary>Runs one bridge request on the STA UI thread and returns its JSON-serializable result.</summary>
        private object Handle(string method, Dictionary<string, object> parameters)
        {
            double[] Floats(string key)
            {
                if (parameters.TryGetValue(key, out var v) && v is IEnumerable<object> numbers)
                    return numbers.Select(Convert.ToDouble).ToArray();
                throw new ArgumentException(key + " must be three numbers");
            }

            // Copying _ui into a local means that a disconnect nulling the field after this check
            // does not affect this call. If the field is already null, the request fails at once.
            var ui = _ui ?? throw new InvalidOperationException("add-in is shutting down");
            // The result of the lambda, or its exception, is what Invoke hands back, and Handle
            // returns that to the pipe.
            return ui.Invoke(() =>
            {
                // Capabilities are answered before the host check, so a client can query them
                // without a live host object.
                if (method == "oblaro.capabilities")
                {
                    var ops = new List<object>();
                    // Each op becomes an object with one "op" key, listed in the order of the
                    // Methods array.
                    foreach (var m in Methods) ops.Add(new Dictionary<string, object> { ["op"] = m });
                    return new Dictionary<string, object>
                    {
                        ["product"] = "solidworks",
                        ["addin_version"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                        ["ops"] = ops
                    };
                }
                // The task pane does not talk to SOLIDWORKS: it asks the add-in in-process. Handled before
                // the connection check so it works even mid-reconnect.
                if (method == "pane.navigate")
                {
                    var url = parameters.TryGetValue("url", out var u) ? u as string : null;
                    // Also throws when "url" is missing or is not a string, with the same message.
                    if (_pane == null || url == null) throw new InvalidOperationException("the pane is not open");
                    _pane.Navigate(url);
                    return new Dictionary<string, object> { ["ok"] = true };
                }
                // Every method below gets this local host object, not the field.
                var sw = _sw ?? throw new InvalidOperationException("SOLIDWORKS is not connected");
                switch (method)
                {
                    // All four drawing operations share one warnings list and one result shape.
                    // They differ only in which Drawing method is called.
                    case "drawing.create":
                    case "drawing.export":
                    case "drawing.read":
                    case "drawing.annotate":
                    {
                        var dwWarn = new List<string>();
                        // drawing.export is the final fallback of this chain, because it is the
                        // only remaining case label.
                        var drawing = method == "drawing.create" ? Drawing.Create(sw, parameters, dwWarn)
                            : method == "drawing.read" ? Drawing.Read(sw, parameters, dwWarn)
                            : method == "drawing.annotate" ? Drawing.Annotate(sw, parameters, dwWarn)
                            : Drawing.Export(sw, parameters, dwWarn);
                        // Indexer assignment replaces any "warnings" key the callee may have set,
                        // instead of throwing. The same pattern recurs in most cases below.
                        drawing["warnings"] = dwWarn;
                        return drawing;
                    }
                    case "ping":
                        return new Dictionary<string, object> { ["ok"] = true };
                    case "cad.state":
                        return StateReader.Read(sw);
                    case "document.export":
                    {
                        var ewarn = new List<string>();
                        var r = Exporter.Export(sw, parameters, ewarn);
                        r["warnings"] = ewarn;
                        return r;
                    }
                    case "selection.get":
                        var gwarn = new List<string>();
                        return new Dictionary<string, object>
                        {
                            ["items"] = SelectionReader.Read(sw, false, gwarn),
                            ["warnings"] = gwarn
                        };
                    case "selection.properties":
                        var pwarn = new List<string>();
                        var items = new List<Dictionary<string, object>>();
                        // Reads with the flag set to true and keeps only each item's id and
                        // properties, dropping the other keys SelectionReader returns.
                        foreach (var item in SelectionReader.Read(sw, true, pwarn))
                            items.Add(new Dictionary<string, object> { ["id"] = item["id"], ["properties"] = item["properties"] });
                        return new Dictionary<string, object> { ["items"] = items, ["warnings"] = pwarn };
                    case "selection.set":
                        var swarn = new List<string>();
                        var ids = new List<string>();
                        // Any enumerable is accepted, but only string items are kept. A bare
                        // string such as "abc" enumerates as characters, none of which is a
                        // string, so it yields an empty id list.
                        if (parameters.TryGetValue("ids", out var idsValue) && idsValue is System.Collections.IEnumerable idList)
                            foreach (var id in idList) if (id is string s) ids.Add(s);
                        // Append only when the value is the boolean true. A missing value, false,
                        // or a value of another type such as the string "true" all replace the
                        // selection.
                        var append = parameters.TryGetValue("append", out var a) && a is bool ab && ab;
                        var selected = SelectionWriter.Select(sw, ids, append, swarn);
                        return new Dictionary<string, object> { ["selected"] = selected, ["warnings"] = swarn };
                    case "selection.pick_face":
                    {
                        var pfWarn = new List<string>();
                        var pfComponent = parameters.TryGetValue("component", out var pfC) ? pfC as string : null;
                        if (string.IsNullOrEmpty(pfComponent)) throw new ArgumentException("component is required");
                        // The fallback 0 means that a missing or non-numeric ordinal fails the
                        // check on the next line.
                        var pfOrdinal = IntParam(parameters, "ordinal", 0);
                        if (pfOrdinal < 1) throw new ArgumentException("ordinal (1 or more) is required");
                        var pfAppend = parameters.TryGetValue("append", out var pa) && pa is bool pab && pab;
                        var pfOk = SelectionWriter.PickFace(sw, pfComponent, pfOrdinal, pfAppend, pfWarn);
                        return new Dictionary<string, object>
                        {
                            ["selected"] = pfOk ? 1 : 0,
                            ["warnings"] = pfWarn
                        };
                    }
                    case "selection.clear":
                        SelectionWriter.Clear(sw);
                        return new Dictionary<string, object> { ["ok"] = true };
                    case "geometry.get":
                    {
                        var gWarn = new List<string>();
                        // Limits come from IntParam, so 1500.6 becomes 1501. Missing or
                        // non-numeric values use 200000 triangles and 3000 faces.
                        var maxTriangles = IntParam(parameters, "maxTriangles", 200000);
                        var maxFaces = IntParam(parameters, "maxFaces", 3000);
                        var mode = parameters.TryGetValue("mode", out var gMode) && gMode is string gModeText
                            ? gModeText : "detail";
                        // Stays null when "components" is absent, while an empty list gives an
                        // empty set. The two reach GeometryReader.Read as different values.
                        HashSet<string> gFilter = null;
                        if (parameters.TryGetValue("components", out var gComponents)
                            && gComponents is System.Collections.IEnumerable gIds)
                        {
                            gFilter = new HashSet<string>();
                            foreach (var id in gIds) if (id is string s) gFilter.Add(s);
                        }
                        // Always a set, possibly empty, unlike the components filter above.
                        var gSkip = new HashSet<string>();
                        if (parameters.TryGetValue("skipParts", out var gSkipParts)
                            && gSkipParts is System.Collections.IEnumerable gSkipIds)
                        {
                            foreach (var id in gSkipIds) if (id is string s) gSkip.Add(s);
                        }
                        var geometry = GeometryReader.Read(sw, maxTriangles, maxFaces, gWarn, mode, gFilter, gSkip);
                        geometry["warnings"] = gWarn;
                        return geometry;
                    }
                    case "tree.get":
                        var twarn = new List<string>();
                        var tree = ModelReader.Tree(sw, twarn);
                        tree["warnings"] = twarn;
                        return tree;
                    case "assembly.get":
                        var awarn = new List<string>();
                        var assembly = AssemblyReader.Read(sw, awarn);
                        assembly["warnings"] = awarn;
                        return assembly;
                    case "assembly.bom":
                    {
                        // The connected assembly's bill of materials, including sub-assemblies unless
                        // topLevelOnly.
                        var bWarn = new List<string>();
                        // Only the boolean true limits the BOM to the top level. A missing value
                        // or one of another type includes sub-assemblies.
                        var topOnly = parameters.TryGetValue("topLevelOnly", out var bOnly)
                                      && bOnly is bool bo && bo;
                        var bom = BomReader.Read(sw, topOnly, bWarn);
                        bom["warnings"] = bWarn;
                        return bom;
                    }
                    case "assembly.interference":
                    {
                        // Interference inside an assembly, by the engine named in "method" ("manager" by
                        // default).
                        var iWarn = new List<string>();
                        // The engine name is passed on unchecked. Only a missing or non-string
                        // value falls back to "manager".
                        var engine = parameters.TryGetValue("method", out var iMethod) && iMethod is string iMethodText
                                     ? iMethodText : "manager";
                        var iResult = AssemblyReader.Interference(sw, iWarn, engine);
                        iResult["warnings"] = iWarn;
                        return iResult;
                    }
                    case "axis.sweep":
                    {
                        var cWarn = new List<string>();
                        // A missing or non-enumerable "components" gives an empty list. Null items
                        // become empty strings, not gaps.
                        var cComponents = parameters.TryGetValue("components", out var cC) && cC is IEnumerable<object> cIds
                            ? cIds.Select(o => Convert.ToString(o) ?? "").ToList() : new List<string>();
                        var cKind = parameters.TryGetValue("kind", out var cK) ? cK as string ?? "revolute" : "revolute";
                        var cValues = parameters.TryGetValue("values", out var cV) && cV is IEnumerable<object> cN
                            ? cN.Select(Convert.ToDouble).ToList() : new List<double>();
                        // Interference checking defaults to on here. It is off only when the
                        // parameter is the boolean false. This is the opposite of joint.sweep
                        // below.
                        var cInterference = !parameters.TryGetValue("interference", out var cI) || !(cI is bool ce) || ce;
                        var cStop = parameters.TryGetValue("stopAtNew", out var cQ) && cQ is bool cq && cq;
                        // ShowMotion is a static flag on AssemblyReader, set for this one request.
                        // The finally block resets it even when the vectors from Floats or the
                        // sweep itself throw, so later requests do not inherit it.
                        AssemblyReader.ShowMotion = parameters.TryGetValue("show", out var cSh) && cSh is bool cs && cs;
                        try
                        {
                            var cResult = AssemblyReader.AxisSweep(sw, cComponents, cKind, Floats("origin"),
                                Floats("direction"), cValues, cInterference, cStop, cWarn);
                            cResult["warnings"] = cWarn;
                            return cResult;
                        }
                        finally { AssemblyReader.ShowMotion = false; }
                    }
                    case "joint.sweep":
                    {
                        // One joint swept across a list of axis positions.
                        var jWarn = new List<string>();
                        // A missing component becomes an empty string, which is passed on without
                        // being rejected here.
                        var jComponent = parameters.TryGetValue("component", out var jC) ? jC as string ?? "" : "";
                        var jKind = parameters.TryGetValue("kind", out var jK) ? jK as string ?? "revolute" : "revolute";
                        var jValues = parameters.TryGetValue("values", out var jV) && jV is IEnumerable<object> jN
                            ? jN.Select(Convert.ToDouble).ToList() : new List<double>();
                        // Here interference is off unless the parameter is the boolean true.
                        var jInterference = parameters.TryGetValue("interference", out var jI) && jI is bool jib && jib;
                        // The default engine here is "bodies", while assembly.sweep and
                        // assembly.interference default to "manager".
                        var jMethod = parameters.TryGetValue("method", out var jM) && jM is string jms
                            ? jms : "bodies";
                        AssemblyReader.ShowMotion = parameters.TryGetValue("show", out var jSh) && jSh is bool jshb && jshb;
                        try
                        {
                            var jResult = AssemblyReader.JointSweep(sw, jComponent, jKind, Floats("origin"),
                                Floats("direction"), jValues, jInterference, jWarn, jMethod);
                            jResult["warnings"] = jWarn;
                            return jResult;
                        }
                        finally { AssemblyReader.ShowMotion = false; }
                    }
                    case "assembly.explode":
                    {
                        // Exploded view of the assembly, from the given steps or automatically.
                        var xWarn = new List<string>();
                        var xSteps = new List<Dictionary<string, object>>();
                        // Only step entries that are string-keyed dictionaries are kept. Other
                        // items are dropped without a warning.
                        if (parameters.TryGetValue("steps", out var xRaw)
                            && xRaw is IEnumerable<object> xList)
                            foreach (var xItem in xList)
                                if (xItem is Dictionary<string, object> xd) xSteps.Add(xd);
                        var xAuto = parameters.TryGetValue("auto", out var xAm) && xAm is bool xab && xab;
                        var xCheck = parameters.TryGetValue("check", out var xCk)
                                     && xCk is bool xkb && xkb;
                        AssemblyReader.ShowMotion = parameters.TryGetValue("show", out var xSh)
                                                    && xSh is bool xshb && xshb;
                        try
                        {
                            var xResult = Exploder.Explode(sw, xSteps, xAuto,
                                parameters.TryGetValue("name", out var xName) ? xName as string : null,
                                xCheck, xWarn);
                            xResult["warnings"] = xWarn;
                            // Sends the changed state to a connected client before the request's
                            // own reply is returned.
                            PushState();
                            return xResult;
                        }
                        finally { AssemblyReader.ShowMotion = false; }
                    }
                    case "assembly.collapse":
                    {
                        var zWarn = new List<string>();
                        var zCollapse = Exploder.Collapse(sw, zWarn);
                        zCollapse["warnings"] = zWarn;
                        PushState();
                        return zCollapse;
                    }
                    case "component.move":
                    {
                        // Moves one instance by a delta in mm.
                        var yWarn = new List<string>();
                        var yComponent = parameters.TryGetValue("component", out var yC) ? yC as string : null;
                        if (string.IsNullOrEmpty(yComponent)) throw new ArgumentException("component is required");
                        var yDelta = new List<double>();
                        // Accepts only int, long, double or decimal items. Other items, including
                        // numeric strings, are skipped. So [10, 0, 2.5] gives three values, but
                        // ["10","0","2.5"] gives none and fails the count check.
                        if (parameters.TryGetValue("delta", out var yD)
                            && yD is System.Collections.IEnumerable yItems)
                            foreach (var yItem in yItems)
                                if (yItem is int || yItem is long || yItem is double || yItem is decimal)
                                    yDelta.Add(Convert.ToDouble(yItem));
                        // Exactly three numbers are needed. Extra or skipped items make the count
                        // wrong and the request fail.
                        if (yDelta.Count != 3) throw new ArgumentException("delta must be [dx, dy, dz] in mm");
                        var yResult = ComponentEditor.Move(sw, yComponent, yDelta.ToArray(), yWarn);
                        yResult["warnings"] = yWarn;
                        PushState();
                        return yResult;
                    }
                    case "assembly.sweep":
                    {
                        // One mate swept across a list of values, optionally checking interference.
                        var sWarn = new List<string>();
                        var sMate = parameters.TryGetValue("mate", out var sM) ? sM as string : null;
                        if (string.IsNullOrEmpty(sMate)) throw new ArgumentException("mate is required");
                        var sValues = new List<double>();
                        // The same numeric filter as component.move, but without a count check, so
                        // an empty or fully filtered list still reaches Sweep.
                        if (parameters.TryGetValue("values", out var sV)
                            && sV is System.Collections.IEnumerable sItems)
                            foreach (var sItem in sItems)
                                if (sItem is int || sItem is long || sItem is double || sItem is decimal)
                                    sValues.Add(Convert.ToDouble(sItem));
                        var sInterference = parameters.TryGetValue("interference", out var sI)
                                            && sI is bool sb && sb;
                        var sMethod = parameters.TryGetValue("method", out var sMet) && sMet is string sMetText
                                      ? sMetText : "manager";
                        AssemblyReader.ShowMotion = parameters.TryGetValue("show", out var sSh)
                                                    && sSh is bool ssh && ssh;
                        try
                        {
                            var sResult = AssemblyReader.Sweep(sw, sMate, sValues, sInterference, sWarn,
                                                               sMethod);
                            sResult["warnings"] = sWarn;
                            return sResult;
                        }
                        finally { AssemblyReader.ShowMotion = false; }
                    }
                    case "component.set_suppression":
                    {
                        // Suppress or unsuppress instances.
                        var tWarn = new List<string>();
                        var tIds = new List<string>();
                        // Empty strings and non-string items are dropped from the list of ids.
                        if (parameters.TryGetValue("components", out var tRaw)
                            && tRaw is System.Collections.IEnumerable tList)
                            foreach (var tItem in tList)
                                if (tItem is string ts && ts.Length > 0) tIds.Add(ts);
                        // Suppression is the default. Only the boolean false unsuppresses, so a
                        // missing value or the string "false" both suppress.
                        var tOn = !parameters.TryGetValue("suppress", out var tS) || !(tS is bool tsb) || tsb;
                        var tResult = ComponentEditor.SetSuppression(sw, tIds, tOn, tWarn);
                        tResult["warnings"] = tWarn;
                        return tResult;
                    }
                    case "component.insert":
                    {
                        // Add a part or subassembly into the connected assembly, or into the document named
                        // by "document".
                        var uWarn = new List<string>();
                        var uFile = parameters.TryGetValue("file", out var uF) ? uF as string : null;
                        if (string.IsNullOrEmpty(uFile)) throw new ArgumentException("file is required");
                        var uPosition = parameters.TryGetValue("position", out var uP)
                            && uP is IEnumerable<object> uN ? uN.Select(Convert.ToDouble).ToArray() : null;
                        // Optional. Null when absent or not a string, the same as configuration
                        // below.
                        var uPlacementOf = parameters.TryGetValue("copyPlacementOf", out var uCp) ? uCp as string : null;
                        var uConfiguration = parameters.TryGetValue("configuration", out var uCfg) ? uCfg as string : null;
                        var uResult = ComponentEditor.Insert(sw, uFile, uPosition, uPlacementOf, uConfiguration,
                            uWarn, parameters.TryGetValue("document", out var uTarget) ? uTarget as string : null);
                        uResult["warnings"] = uWarn;
                        return uResult;
                    }
                    case "component.replace":
                    {
                        // Swap an instance's referenced part or subassembly, optionally in a given
                        // configuration.
                        var vWarn = new List<string>();
                        var vComponent = parameters.TryGetValue("component", out var vC) ? vC as string : null;
                        var vFile = parameters.TryGetValue("file", out var vF) ? vF as string : null;
                        // Both required values are checked only after both are read. So the
                        // component error is reported first when both are missing.
                        if (string.IsNullOrEmpty(vComponent)) throw new ArgumentException("component is required");
                        if (string.IsNullOrEmpty(vFile)) throw new ArgumentException("file is required");
                        var vConfiguration = parameters.TryGetValue("configuration", out var vCfg) ? vCfg as string : null;
                        var vResult = ComponentEditor.Replace(sw, vComponent, vFile, vConfiguration, vWarn);
                        vResult["warnings"] = vWarn;
                        return vResult;
                    }
                    case "document.open":
                    {
                        // Open an existing SOLIDWORKS document, optionally hidden.
                        var xWarn = new List<string>();
                        var xPath = parameters.TryGetValue("path", out var xP) ? xP as string : null;
                        if (string.IsNullOrEmpty(xPath)) throw new ArgumentException("path is required");
                        // Opened visibly unless "hidden" is the boolean true.
                        var xHidden = parameters.TryGetValue("hidden", out var xH) && xH is bool xhb && xhb;
                        var xResult = PartTools.OpenFile(sw, xPath, xWarn, xHidden);
                        xResult["warnings"] = xWarn;
                        // Pushes state even though OpenFile may have only added warnings, so the
                        // client always gets a fresh snapshot.
                        PushState();
                        return xResult;
                    }
                    case "part.measure":
                    {
                        // Measurements of the active or the named document.
                        var mWarn = new List<string>();
                        var mResult = PartTools.Measure(sw, mWarn,
                            parameters.TryGetValue("document", out var mDoc) ? mDoc as string : null);
                        mResult["warnings"] = mWarn;
                        return mResult;
                    }
                    case "view.highlight":
                    {
                        // Highlights components with a color and transparency.
                        var vlWarn = new List<string>();
                        // Only an object array is accepted. Any other collection type counts as an
                        // empty list. Items are turned into strings and empty ones are dropped.
                        var vlIds = (parameters.TryGetValue("components", out var vlC) && vlC is object[] vlArr
                                ? vlArr : new object[0])
                            .Select(o => Convert.ToString(o) ?? "")
                            .Where(s => s.Length > 0).ToArray();
                        var vlColor = parameters.TryGetValue("rgb", out var vlRgb) && vlRgb is object[] vlArr2 && vlArr2.Length == 3
                            ? vlArr2.Select(o => Convert.ToDouble(o)).ToArray() : new[] { 0.9, 0.1, 0.1 };
                        // Missing or null transparency means 0.0. A non-numeric value throws from
                        // the conversion.
                        var vlTransparency = parameters.TryGetValue("transparency", out var vlT) && vlT != null
                            ? Convert.ToDouble(vlT) : 0.0;
                        var vlResult = ViewHighlighter.Highlight(sw, vlIds, vlColor, vlTransparency, vlWarn);
                        vlResult["warnings"] = vlWarn;
                        return vlResult;
                    }
                    case "view.focus":
                    {
                        // Zooms to the components, optionally in an isometric view.
                        var vfWarn = new List<string>();
                        // The same rule as view.highlight: only an object array counts, and empty
                        // ids are dropped.
                        var vfIds = (parameters.TryGetValue("components", out var vfC) && vfC is object[] vfArr
                                ? vfArr : new object[0])
                            .Select(o => Convert.ToString(o) ?? "")
                            .Where(s => s.Length > 0).ToArray();
                        var vfIsometric = parameters.TryGetValue("isometric", out var vfIso) && vfIso is bool vfBool && vfBool;
                        var vfResult = ViewHighlighter.Focus(sw, vfIds, vfIsometric, vfWarn);
                        vfResult["warnings"] = vfWarn;
                        return vfResult;
                    }
                    case "view.orient":
                    {
                        // Re-orients the active view to the given up vector and keeps it for later focus.
                        var voUp = parameters.TryGetValue("up", out var voUpRaw) && voUpRaw is object[] voArr && voArr.Length == 3
                            ? voArr.Select(o => Convert.ToDouble(o)).ToArray() : new[] { 0.0, 1.0, 0.0 };
                        var voDoc = sw.IActiveDoc2 ?? throw new InvalidOperationException("no active document");
                        // The static Up is set before Orient runs, so it keeps the new vector even
                        // if Orient throws.
                        ViewHighlighter.Up = voUp;
                        ViewHighlighter.Orient(voDoc, voUp, sw);
                        return new Dictionary<string, object> { ["up"] = voUp };
                    }
                    case "view.reset":
                    {
                        // Back to the default view.
                        var vrWarn = new List<string>();
                        var vrResult = ViewHighlighter.Reset(sw, vrWarn);
                        vrResult["warnings"] = vrWarn;
                        return vrResult;
                    }
                    case "document.close":
                    {
                        // Close an open document by its path.
                        var cWarn = new List<string>();
                        // The path is required. The document is looked up by it inside
                        // ComponentEditor.Close.
                        var cPath = parameters.TryGetValue("path", out var cP) ? cP as string : null;
                        if (string.IsNullOrEmpty(cPath)) throw new ArgumentException("path is required");
                        var cResult = ComponentEditor.Close(sw, cPath, cWarn);
                        cResult["warnings"] = cWarn;
                        PushState();
                        return cResult;
                    }
                    case "document.save":
                    {
                        // Save the connected (or named) document.
                        var tWarn = new List<string>();
                        // Null for a missing or non-string "document", which leaves the choice of
                        // document to Save.
                        var tResult = ComponentEditor.Save(sw, tWarn,
                            parameters.TryGetValue("document", out var tDoc) ? tDoc as string : null);
                        tResult["warnings"] = tWarn;
                        PushState();
                        return tResult;
                    }
                    case "mate.set_limit":
                    {
                        // Sets the minimum and maximum limit of one mate.
                        var oWarn = new List<string>();
                        var oMate = parameters.TryGetValue("mate", out var oM) ? oM as string : null;
                        if (string.IsNullOrEmpty(oMate)) throw new ArgumentException("mate is required");
                        // Pattern matching rejects null, strings and other numeric types such as
                        // float. So "5" as a string fails, while 5 and 5.0 pass.
                        if (!parameters.TryGetValue("min", out var oMin) || oMin is not (int or long or double or decimal))
                            throw new ArgumentException("min (a number) is required");
                        if (!parameters.TryGetValue("max", out var oMax) || oMax is not (int or long or double or decimal))
                            throw new ArgumentException("max (a number) is required");
                        var oResult = AssemblyReader.SetMateLimit(sw, oMate,
                                                                  Convert.ToDouble(oMin), Convert.ToDouble(oMax), oWarn);
                        oResult["warnings"] = oWarn;
                        return oResult;
                    }
                    case "dimensions.get":
                    {
                        // The document's dimensions with their current values.
                        var dWarn = new List<string>();
                        var dDimensions = ModelReader.Dimensions(sw, dWarn, parameters.TryGetValue("document", out var dDoc) ? dDoc as string : null);
                        return new Dictionary<string, object> { ["dimensions"] = dDimensions, ["warnings"] = dWarn };
                    }
                    case "dimension.set":
                    {
                        // Set one dimension by name.
                        var dName = parameters.TryGetValue("name", out var dN) ? dN as string : null;
                        if (string.IsNullOrEmpty(dName)) throw new ArgumentException("name is required");
                        // The same numeric pattern as mate.set_limit. The value is then widened to
                        // double.
                        if (!parameters.TryGetValue("value", out var dVal) || dVal is not (int or long or double or decimal))
                            throw new ArgumentException("value (a number) is required");
                        // Returned as SetDimension gives it, with no warnings list added, unlike
                        // dimensions.get.
                        return ModelReader.SetDimension(sw, dName, Convert.ToDouble(dVal),
                                parameters.TryGetValue("document", out var dDoc2) ? dDoc2 as string : null);
                    }
                    case "part.new":
                    case "document.save_as":
                    case "sketch.create":
                    case "feature.extrude":
                    case "feature.cut":
                    case "feature.fillet":
                    case "feature.chamfer":
                    case "part.set_material":
                    case "measure.distance":
                    case "geometry.find":
                    case "mate.add":
                    case "feature.delete":
                    case "component.delete":
                    case "design.extract":
                        // Modeling and design calls share one warnings list and are picked by name
                        // in the switch below.
                        var mwarn = new List<string>();
                        var result = method switch
                        {
                            "part.new" => Modeler.NewPart(sw, parameters, mwarn),
                            "document.save_as" => Modeler.SaveAs(sw, parameters, mwarn),
                            "sketch.create" => Modeler.Sketch(sw, parameters, mwarn),
                            "feature.extrude" => Modeler.Extrude(sw, parameters, false, mwarn),
                            "feature.cut" => Modeler.Extrude(sw, parameters, true, mwarn),
                            "feature.fillet" => Modeler.Fillet(sw, parameters, false, mwarn),
                            "feature.chamfer" => Modeler.Fillet(sw, parameters, true, mwarn),
                            "part.set_material" => Modeler.SetMaterial(sw, parameters, mwarn),
                            "geometry.find" => Modeler.Find(sw, parameters, mwarn),
                            "mate.add" => Modeler.AddMate(sw, parameters, mwarn),
                            "feature.delete" => Modeler.DeleteFeature(sw, parameters, mwarn),
                            "component.delete" => Modeler.DeleteComponent(sw, parameters, mwarn),
                            "design.extract" => DesignExtract.Extract(sw, parameters, mwarn),
                            _ => Modeler.Measure(sw, parameters, mwarn)
                        };
                        result["warnings"] = mwarn;
                        // A new or renamed document is pushed to the client at once.
                        if (method == "part.new" || method == "document.save_as") PushState();
                        return result;
                    default:
                        // Unknown names throw inside the Invoke lambda, so the failure travels
                        // back through Handle like any other error.
                        throw new MissingMethodException("unknown method " + method);
                }
            });
        }

        /// <summary>
        /// Accepts only int, long or double values, and converts them with Convert.ToInt32. That
        /// rounds to the nearest integer with ties to even, so 2.5 gives 2 and 3.5 gives 4. A
        /// decimal or a missing key gives the fallback. A long or double outside the int range
        /// throws OverflowException.
        /// </summary>
        private static int IntParam(Dictionary<string, object> parameters, string key, int fallback)
        {
            return parameters.TryGetValue(key, out var v) && v is (int or long or double) ? Convert.ToInt32(v) : fallback;
        }

        /// <summary>
        /// Disconnects are ignored. On connect, state and selection are queued on the dispatcher
        /// with Post, not run inline, so a new client starts with a current snapshot.
        /// </summary>
        private void OnClientChanged(bool connected)
        {
            if (!connected) return;
            _ui?.Post(() => { PushState(); PushSelection(); });
        }

        private void PushState()
        {
            // Returns silently while the host is gone, the pipe is gone or no client is connected,
            // so callers can invoke it at any time.
            if (_sw == null || _pipe == null || !_pipe.HasClient) return;
            _pipe.Notify("cad.state", StateReader.Read(_sw));
        }

        /// <summary>
        /// Reads the current selection without properties and sends it as a notification. Warnings
        /// go to the log only and are not included in the message.
        /// </summary>
        private void PushSelection()
        {
            if (_sw == null || _pipe == null || !_pipe.HasClient) return;
            var warnings = new List<string>();
            var items = SelectionReader.Read(_sw, false, warnings);
            _pipe.Notify("selection.changed", new Dictionary<string, object> { ["items"] = items });
            if (warnings.Count > 0) Log.Write("selection warnings: " + string.Join("; ", warnings));
        }

        /// <summary>
        /// The op list that oblaro.capabilities reports, in this order. Every name here is handled
        /// by Handle, so a new case added there needs its name added here too, or clients will not
        /// see it.
        /// </summary>
        internal static readonly string[] Methods =
        {
            "assembly.bom", "assembly.collapse", "assembly.explode", "assembly.get",
            "assembly.interference", "assembly.sweep",
            "axis.sweep", "cad.state", "component.delete", "component.insert", "component.move", "component.replace",
            "component.set_suppression", "design.extract", "dimension.set", "dimensions.get", "document.close",
            "document.export", "document.open", "document.save", "document.save_as", "drawing.annotate",
            "drawing.create", "drawing.export", "drawing.read", "feature.chamfer", "feature.cut",
            "feature.delete", "feature.extrude", "feature.fillet", "geometry.find", "geometry.get",
            "joint.sweep", "oblaro.capabilities",
            "mate.add", "mate.set_limit", "measure.distance", "pane.navigate", "part.measure", "part.new",
            "part.set_material", "ping", "selection.clear", "selection.get", "selection.pick_face",
            "selection.properties", "selection.set", "sketch.create", "tree.get", "view.focus",
            "view.highlight", "view.orient", "view.reset"
        };
        /// <summary>
        /// Runs once before the class is first used, so the handler below is in place before the
        /// dependent assemblies are needed.
        /// </summary>
        static AddIn()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                try
                {
                    var name = new AssemblyName(args.Name).Name + ".dll";
                    var path = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(typeof(AddIn).Assembly.Location), name);
                    // Returns null when the file is absent, so other handlers or the normal load
                    // failure take over.
                    return System.IO.File.Exists(path) ? Assembly.LoadFrom(path) : null;
                }
                catch { return null; }
            };
        }
    }
}
