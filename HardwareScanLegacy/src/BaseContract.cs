/*
 * Exposes the legacy hardware-scan contract as a singleton that runs an external diagnostic CLI
 * (through the shared CLIRun instance) and turns its line-by-line output into JSON responses.
 * GetItemsToScan lists devices and the tests they support and writes the result to a cache, which
 * GetDevicesRecoverBadSectors later reads to pick storage devices. DoScan and DoRecoverBadSectors
 * first stop and wait for any running CLI, then run their work on the thread pool under a one-slot
 * semaphore. Parsed lines are folded into a growing response, and throttled intermediate responses
 * are pushed through a caller callback. CancelScan triggers the shared cancellation token and
 * restores the saved last-scan date. GetStatus reports a scan in progress while the CLI runs or
 * while the final response is being assembled.
 */
using Evritra.HardwareScanPluginLegacy.Services;
using Evritra.Vantage.HardwareScanLegacy.Contracts;
using Evritra.Vantage.HardwareScanLegacy.LSCWrapper;
using Evritra.Vantage.HardwareScanLegacy.LSCWrapper.CLILogParser;
using Evritra.Vantage.HardwareScanLegacy.LSCWrapper.CLILogParser.Log;
using Evritra.Vantage.HardwareScanLegacy.Modules.Util;
using Evritra.Vantage.HardwareScanLegacy.Resources;
using Evritra.Vantage.HardwareScanLegacy.Services;
using Evritra.Vantage.HardwareScanLegacy.Utils;
using Evritra.Vantage.HardwareScanPluginLegacy.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.HardwareScanLegacy.Modules
{
    /// <summary>
    /// Single shared contract object: all callers go through Instance, so the fields below hold
    /// state for whichever scan or recover operation is current and are overwritten by the next
    /// one.
    /// </summary>
    public sealed class BaseContract : IBaseContract, IDisposable
    {
        /// <summary>
        /// One-slot semaphore that lets only one CLI run at a time across GetItemsToScan, DoScan,
        /// GetDevicesRecoverBadSectors and DoRecoverBadSectors; a Semaphore has no thread affinity,
        /// so it can be acquired and released inside thread-pool lambdas.
        /// </summary>
        private readonly Semaphore _semaphore;

        private readonly PluginInfo _pluginInfo;

        /// <summary>
        /// Last complete DoScanResponse, set only at the end of RunAllTests and cleared at the
        /// start of each DoScan, so a failed scan never returns the previous scan's result.
        /// </summary>
        private DoScanResponse _finalResponse;

        private List<BaseModule> _availableModules { get; set; }

        private List<CategoryInformation> _listCategoryInformation = new List<CategoryInformation>();

        /// <summary>
        /// Lazily loaded view of the last item list: when the in-memory list is empty it is
        /// reloaded from the resource cache, and if that read throws the empty list is kept and the
        /// error is only logged.
        /// </summary>
        private List<CategoryInformation> ListCategoryInformation
        {
            get
            {
                if (_listCategoryInformation.Count == 0)
                {
                    try
                    {
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "Reading hardware resources from cache file.");
                        _listCategoryInformation = _resourceCacheManager.GetCategoryInformationFromCache();
                    }
                    catch (Exception ex) 
                    {
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Error, "Couldn't read from hardware resources cache file. Reason: " + ex.Message);
                    }
                }

                return _listCategoryInformation;
            }
            // The setter writes through to the cache file, so every assignment, including one from
            // SetListCategoryInformation, persists the list.
            set
            {
                _listCategoryInformation = value;
                _resourceCacheManager.WriteCacheInformation(value);
            }
        }

        /// <summary>
        /// Used both as the minimum gap in milliseconds between intermediate responses and as the
        /// polling interval while waiting for the CLI to exit.
        /// </summary>
        private static readonly int MIN_TIME_BETWEEN_RESPONSES = 2000;

        private static readonly string kOldBasePath = @"C:\Windows\System32\config\systemprofile\AppData\Local\Evritra";

        /// <summary>
        /// Created anew for each scan or recover run; CancelScan cancels whichever source is
        /// current, and its token is passed to the CLI runs.
        /// </summary>
        private CancellationTokenSource _currentExecutionCTS;

        /// <summary>
        /// Empty until the first output line of a scan arrives, at which point it is filled from
        /// the diagnostic log and saved as the last scan date.
        /// </summary>
        private string _currentScanDate;

        /// <summary>
        /// Last scan date read before a scan starts, kept so CancelScan can put it back after the
        /// new scan has already overwritten it.
        /// </summary>
        private string _lastScanDate;

        private int _testsExecuted;

        private int _totalTestsExecuted;

        /// <summary>
        /// Stopwatch reading at the last intermediate response sent; reset to 0 at the start of
        /// each operation so the first change is measured from the stopwatch start.
        /// </summary>
        private long _lastElapsedMilliseconds;

        /// <summary>
        /// Set while RunAllTests waits and builds its final response after the CLI has exited, so
        /// GetStatus still reports a scan in progress during that gap.
        /// </summary>
        private bool isFinalizingScan;

        public string ContractName { get; }

        public bool SaveScanResult { get; set; }

        private readonly IAddinSettingsManager _addinSettingsManager;
        private readonly ResourceCacheManager _resourceCacheManager;

        /// <summary>
        /// Private so the only way to obtain an instance is the Instance property; the module list
        /// fixes which module ids can be scanned and in what order categories are matched.
        /// </summary>
        private BaseContract()
        {
            _addinSettingsManager = new VantageServiceSettingsUtils();
            _resourceCacheManager = new ResourceCacheManager(_addinSettingsManager);

            _availableModules = new List<BaseModule> {
               new AudioControllerModule(),
               new BatteryModule(),
               new CPUModule(),
               new MotherboardModule(),
               new PCIExpressModule(),
               new WirelessModule(),
               new StorageModule(),
               new MemoryModule()
           };

            ContractName = "SystemManagement.HardwareScan.General";
            _semaphore = new Semaphore(1, 1);
            _pluginInfo = new PluginInfo()
            {
                LegacyPlugin = false,
                PluginVersion = PluginInfoUtils.GetPluginVersion()
            };

            // Runs once per process because construction happens only inside the locked singleton
            // getter.
            RemoveFilesFromLocalAppDataPath();
        }

        private static BaseContract _instance = null;
        private static readonly object _padlock = new object();

        /// <summary>
        /// Creates the instance on first access under a lock, so two threads arriving together
        /// still share one object and one semaphore.
        /// </summary>
        public static BaseContract Instance
        {
            get
            {
                lock (_padlock)
                {
                    if (_instance == null)
                    {
                        _instance = new BaseContract();
                    }

                    return _instance;

                }
            }
        }

        /// <summary>
        /// The request argument is not read; the answer depends only on the live CLI state and the
        /// finalizing flag.
        /// </summary>
        public async Task<string> GetStatus(string request)
        {
            var response = await GetAndReplyStatusInformationAsync();

            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Computed synchronously and wrapped in a completed task, so the caller never waits on the
        /// CLI.
        /// </summary>
        private Task<HardwareScanStatusResponse> GetAndReplyStatusInformationAsync()
        {
            var theInstance = CLIRun.Instance;
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[start] Get-Status");
            var isRunning = theInstance.IsDiagRunning || isFinalizingScan;
            var response = new HardwareScanStatusResponse
            {
                IsScanInProgress = isRunning
            };
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"[End] Get-Status ended with status {isRunning}");
            return Task.FromResult(response);
        }

        /// <summary>
        /// Deserialization runs on the calling thread, so malformed JSON throws before any
        /// background work starts; the message list itself is built on the thread pool, and the end
        /// is logged before that task is awaited.
        /// </summary>
        public async Task<string> GetPreScanInformation(string request)
        {
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[start] GetPreScanInformation");
            var trimmedRequest = StringUtils.TrimLineBreak(request);
            var preScanRequest =
                JsonConvert.DeserializeObject<PreScanInformationRequest>(trimmedRequest);

            var task = Task.Run(() =>
            {
                return JsonConvert.SerializeObject(ApplyGetPreScanInformation(preScanRequest));
            });
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[end] GetPreScanInformation");
            return await task;
        }

        /// <summary>
        /// Collects warnings to show before a scan: pre-scan messages of every module named in the
        /// request, the do-not-use-cpu warning in every case, and the connect-power warning only on
        /// battery below 20 percent.
        /// </summary>
        private PreScanInformationResponse ApplyGetPreScanInformation(PreScanInformationRequest informationRequest)
        {
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[start] Get-PreScanInformation");
            var messages = new List<Message>();

            foreach (var module in _availableModules)
            {
                try
                {
                    // The module name in the request must equal ModuleId exactly, with no case
                    // folding, for that module's messages to be added.
                    if (informationRequest.Tests.Any(x => x.ModuleName == module.ModuleId))
                    {
                        messages.AddRange(module.PreScanMessages);
                    }
                }
                catch (Exception ex)
                {
                    // A failing module is logged and skipped, so one bad module does not stop
                    // messages from the others.
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Error,"[Exception] ApplyGetPreScanInformation - PreScanMessages for each module: " + ex.Message);
                    LoggerUtils.LogStackTraceIfDebug(ex);
                }
            }

            //Add DO_NOT_USE_CPU message to the responses. 
            messages.Add(new Message
            {
                Id = "do-not-use-cpu",
                Description = TranslationToken.DO_NOT_USE_CPU,
                Severity = Message.SeverityType.warning
            });


            //Add CONNECT_TO_POWER message to the responses.
            if (PowerStatusUtils.IsRunningOnBattery)
            {
                // Strict comparison: 19 percent adds the avoid-run message, while 20 percent does
                // not.
                if (PowerStatusUtils.BatteryChargePercentage < 20)
                {
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info,"The system is running on low battery!"
                        + $"The remaining battery charge is {PowerStatusUtils.BatteryChargePercentage}%.");

                    messages.Add(new Message
                    {
                        Id = "connect-power",
                        Description = TranslationToken.CONNECT_POWER,
                        Severity = Message.SeverityType.avoidRun
                    });
                }
            }

            var result = new PreScanInformationResponse
            {
                Messages = messages
            };

            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[end] Get-PreScanInformation");
            return result;
        }

        //HW-1172: for audio controllers with same arguments, map them in Vantage so callback returns the right ones. 
        public Tuple<int, string> GetItemsToScan(string payload)
        {
            // The trimmed copy is deserialized, but validation below runs on the raw payload.
            var trimmedPayload = StringUtils.TrimLineBreak(payload);

            var itemsToScanResponse = new ItemsToScanResponse
            {
                MapContractName = new List<KeyValuePair>(),
                CategoryInformation = new List<CategoryInformation>()
            };

            try
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[start] Get-ItemsToScan");
                // Resets the throttle reference shared with the scan and recover runs.
                _lastElapsedMilliseconds = 0;
                // Throws on an invalid payload; the outer catch turns that into result code 1 with
                // the exception message.
                PayloadValidation.ThrowIfNotValid<ItemsToScanRequest>(payload);

                var scanRequest = JsonConvert.DeserializeObject<ItemsToScanRequest>(trimmedPayload);

                // Lower-cased name of the requested group, used only to pick between quick and
                // extended module descriptions in CategoryForTestGroup.
                var testType = scanRequest.TestGroup.ToString().Trim().ToLowerInvariant();

                var theInstance = CLIRun.Instance;
                var cliTimeout = 0;

                // Polls every 500 ms for a CLI run that is still active; after 80 polls, about 40
                // seconds, it marks the result as not to be saved, stops the CLI and waits for it
                // to end.
                while (theInstance.IsDiagRunning)
                {
                    cliTimeout++;
                    Thread.Sleep(500);

                    if (cliTimeout >= 80) // 40 seconds
                    {
                        SaveScanResult = false;
                        theInstance.StopCli();
                        theInstance.WaitDiagFinish(true);
                        break;
                    }
                }

                //if there is no module name, use the modules kept for compatibility
                //Comparison between input module and modules supported by the addin. ignore case alphabets
                var moduleIdsProvided = (scanRequest.Modules ?? Utils.Constants.VantageModulesForCompatibilitySupport)
                    .Select(module => module.ToLower()).ToArray();

                // The join keeps the request's order, drops ids that no module supports and
                // repeats an id if the request repeats it.
                var modules = (from moduleFromFront in moduleIdsProvided
                               join moduleSupportedByAddin in _availableModules on moduleFromFront
                               equals moduleSupportedByAddin.ModuleId
                               select moduleFromFront).ToList();

                var runAllListResourcesOutput = new StringBuilder();

                // Acquired only around the CLI run; parsing and response building afterwards
                // happen outside the lock.
                _semaphore.WaitOne();

                try
                {
                    // Every output line is buffered so the whole output can be split per module
                    // once the run ends.
                    int getItemsToScanResult = theInstance.RunAllListResources(modules, (line) =>
                    {
                        runAllListResourcesOutput.AppendLine(line);
                        return true;
                    });

                    // A non-zero CLI code is returned as is with its description; the finally
                    // still releases the semaphore.
                    if (getItemsToScanResult != 0)
                    {
                        return Tuple.Create(getItemsToScanResult, ResponseHelper.GetDescription(getItemsToScanResult));
                    }
                }
                finally
                {
                    _semaphore.Release();
                }

                // Splits the combined output into one chunk per module, then parses each chunk
                // into a device list, so each element of baseDatasList is one module's devices.
                var perModuleOutputsList = CLIParser.Instance.ParseSeparateModules(runAllListResourcesOutput.ToString());

                var baseDatasList = new List<List<LSCWrapper.Resources>>();

                foreach (var perModuleOutput in perModuleOutputsList)
                {
                    baseDatasList.Add(CLIParser.Instance.ParseListDevices(perModuleOutput));
                }

                // Loads the tests to hide once and applies them to every category built below.
                var hypothesisService = new HypothesisService();
                hypothesisService.LoadTestsToHideFromHypothesis();

                foreach (var baseDataList in baseDatasList)
                {
                    // Decides which module the device list belongs to before the test lists are
                    // filtered below.
                    var categoryResult = CategoryForTestGroup(baseDataList, testType);

                    var categoryGroups = baseDataList.Select(d =>
                    {
                        // Replaces the device's test list in place with only the tests that match
                        // the requested group and whose Supported flag is "1".
                        d.TestList = d.TestList
                            .Where(t => CheckTestGroup(scanRequest.TestGroup, t))
                            .Where(t => t.Supported == "1").ToList();

                        var metaInformation = d.Properties.Select(kv => new InfoSummary
                        {
                            Name = kv.Key.Item1,
                            Index = kv.Key.Item2,
                            Value = kv.Value
                        }).ToList();
                        // Adds the device UDI as one more metadata entry with an empty index,
                        // after the parsed properties.
                        metaInformation.Add(new InfoSummary
                        {
                            Name = "UDI", 
                            Index = string.Empty,
                            Value = d.Udi
                        });

                        var testInformationSummaries = d.TestList.Select(t => new TestInformationSummary
                        {
                            Id = t.OriginalValue,
                            Name = t.Name,
                            Description = t.Description,
                            GroupID = t.DiagnosticId
                        }).ToList();

                        return new Group
                        {
                            Id = d.Id,
                            Name = d.DisplayName,
                            Udi = d.Udi,
                            MetaInformation = metaInformation,
                            Tests = testInformationSummaries
                        };
                    }).ToList();

                    // A device list that matches no module gives a null category and is dropped
                    // completely.
                    if (categoryResult != null)
                    {
                        // Groups left with no tests after filtering are left out here, before
                        // hidden tests are removed.
                        var informationCategory = new CategoryInformation
                        {
                            Name = categoryResult.Item1.Name,
                            Id = categoryResult.Item1.Id,
                            Description = categoryResult.Item1.Description,
                            Version = "Version",
                            ImageData = "TDB",
                            Groups = categoryGroups.Where(g => g.Tests.Count > 0).ToList()
                        };

                        //hide tests
                        hypothesisService.HideTestBasedOnHypothesis(informationCategory);

                        // Hiding can empty every group; only a category with at least one
                        // remaining group is returned and mapped from category id to the module's
                        // contract name.
                        if (informationCategory.Groups.Count > 0)
                        {
                            itemsToScanResponse.MapContractName.Add(new KeyValuePair(categoryResult.Item1.Id, categoryResult.Item2));
                            itemsToScanResponse.CategoryInformation.Add(informationCategory);
                        }
                    }
                }

                // A copy of the returned categories goes through the property setter, which also
                // writes the cache file read later by GetDevicesRecoverBadSectors.
                ListCategoryInformation = new List<CategoryInformation>(itemsToScanResponse.CategoryInformation);
                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[end] Get-ItemsToScan");
                var itemsToScanResponseJson = itemsToScanResponse.ToJson();
                return Tuple.Create(0, itemsToScanResponseJson);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "Get-ItemsToScan - Exception: " + ex.Message);
                return Tuple.Create(1, ex.Message);
            }
        }

        /// <summary>
        /// Stops any running CLI and waits for it to exit before starting, so a new scan always
        /// replaces the previous one instead of waiting its turn.
        /// </summary>
        public async Task<string> DoScan(string request, Action<VantageService.Utilities.Contract.Response> intermediateResponseFunction, CLIConfig cliConfig)
        {
            CLIRun.Instance.StopCli();
            WaitCLIToExit(intermediateResponseFunction);
            CLIRun.Instance.CurrentDiagnosticType = DiagnosticType.Scan;
            // Clears the earlier result so the error path below falls back to an empty response
            // instead of returning stale data.
            ClearFinalResponse();
            SaveScanResult = true;

            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[start] DoScan");
            var trimmedRequest = StringUtils.TrimLineBreak(request);
            var doScanRequest =
            JsonConvert.DeserializeObject<DoScanRequest>(trimmedRequest);


            // Adapts each intermediate DoScanResponse into a service response whose payload is the
            // JSON; with no callback it does nothing but still reports success.
            Func<DoScanResponse, bool> responseFunctionWrapper = (doScanResponse) =>
            {
                if (intermediateResponseFunction != null)
                {
                    var intermediateResponse = new VantageService.Utilities.Contract.Response
                    {
                        Payload = doScanResponse.ToJson(),
                    };

                    intermediateResponseFunction(intermediateResponse);
                }

                return true;
            };

            var task = Task.Run(() =>
            {
                // The wait happens on the thread-pool thread, so the caller's thread is not
                // blocked while another CLI run holds the slot.
                _semaphore.WaitOne();

                try
                {
                    // Saved before the first output line replaces the stored date, so CancelScan
                    // can restore it.
                    _lastScanDate = _addinSettingsManager.GetLastScanDate();
                    // Emptied so the line callback in RunAllTests reads the start date of this run
                    // on its first line.
                    _currentScanDate = string.Empty;
                    CreateCurrentCancellationTokenSource();
                    _lastElapsedMilliseconds = 0;
                    RunAllTests(doScanRequest, responseFunctionWrapper, cliConfig);
                    return _finalResponse.ToJson();
                }
                catch (OperationCanceledException ex)
                {
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "Do-Scan cancelled: " + ex.Message);
                    var emptyResponse = new DoScanResponse();
                    return emptyResponse.ToJson();
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Error,"[Exception] Do-Scan: " + ex.Message);
                    LoggerUtils.LogStackTraceIfDebug(ex);

                    // On any other failure the stored final response is returned, which is null
                    // after ClearFinalResponse unless RunAllTests got to its end, so this normally
                    // yields an empty response.
                    return (_finalResponse ?? new DoScanResponse()).ToJson();
                }
                finally
                {
                    _semaphore.Release();
                }
            });

            // Logged before the task has finished.
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[end] DoScan");

            string finalResponse = null;                    
            try
            {               
                // If the task itself faults, the error is logged and null is returned to the
                // caller.
                finalResponse = await task;
                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[Final Response] Do-Scan: " + finalResponse);
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[Exception] DoScan - Task: " + ex.Message);
            }
                       
            // Reset only after the task has finished, so CancelScan sees Scan for the whole run.
            CLIRun.Instance.CurrentDiagnosticType = DiagnosticType.None;
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[Final Response] Do-Scan: " + finalResponse);
            return finalResponse;

        }

        public void ClearFinalResponse()
        {
            _finalResponse = null;
        }

        public void CreateCurrentCancellationTokenSource()
        {
            _currentExecutionCTS = new CancellationTokenSource();
        }

        /// <summary>
        /// Blocks with no time limit while the CLI reports a run in progress, sending an empty
        /// payload every 2 seconds so the caller keeps receiving activity.
        /// </summary>
        public void WaitCLIToExit(Action<VantageService.Utilities.Contract.Response> intermediateResponseFunction) 
        {
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[start] WaitCLIToExit");
            while (CLIRun.Instance.IsDiagRunning)
            {
                if (intermediateResponseFunction != null)
                {
                    intermediateResponseFunction(new VantageService.Utilities.Contract.Response
                    {
                        Payload = "",
                    });
                }
                Thread.Sleep(MIN_TIME_BETWEEN_RESPONSES);
            }
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[end] WaitCLIToExit");
        }

        /// <summary>
        /// Runs every requested test through one CLI invocation and builds the response
        /// progressively: a skeleton of groups and tests is made first, then the line callback
        /// fills in results, progress and group verdicts, throttled intermediate copies are pushed,
        /// and a final verdict is fixed after the CLI exits.
        /// </summary>
        public DoScanResponse RunAllTests(DoScanRequest doScanRequest,
        Func<DoScanResponse, bool> partialResponseFunction,
        CLIConfig cliConfig)
        {
            // Progress values that are always worth reporting, as long as the time gap below has
            // passed.
            var kPercentagesToSendIntermediateMessage = new[] { 0, 100 };

            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[start] RunAllTests");
            var theInstance = CLIRun.Instance;
            var runningDiag = new RunningDiagnostic();
            var runningDiagnosticSuite = new DiagnosticSuite();
            var doScanResponse = new DoScanResponse();
            var arguments = new List<Arguments>();

            try
            {
                // A failure here is logged and rethrown, so DoScan's error path handles it.
                doScanResponse.Responses = BuildResultList(doScanRequest);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error,"Error building result list: " + ex.Message);
                throw;
            }

            // Only tests in groups without a preset result code get an entry here; tests in
            // rejected groups are already final.
            var testInfos = BuildTestInfoList(doScanResponse);

            Stopwatch watcher = Stopwatch.StartNew();

            GroupResult lastExecutedGroup = null;
            TestResult testResult = new TestResult();

            // One CLI argument set per test, carrying module, device resource, diagnostic id and
            // short name.
            foreach (var item in testInfos)
            {
                var args = new Arguments()
                {
                    ModuleName = item.ModuleName,
                    Resource = item.GroupId,
                    DiagnosticId = item.DiagnosticId,
                    ShortName = item.ShortParameter,
                };

                arguments.Add(args);
            }


            theInstance.RunAllDiagnostics(arguments, (line) =>
            {
                // On the first output line of the run the diagnostic log is read to get the start
                // date, which is stored as the last scan date and as the response's start date.
                if (string.IsNullOrEmpty(_currentScanDate))
                {
                    var registryLog = new DiagLog(_addinSettingsManager);
                    registryLog.ParseLastExecution(false);
                    _currentScanDate = registryLog.RegistryStartDateFormat;

                    _addinSettingsManager.SetLastScanDate(_currentScanDate);

                    doScanResponse.StartDate = registryLog.UtcStartDateAndTime;
                }

                // Both trackers are updated from every line, so suite progress and the current
                // test state stay in step with the output.
                runningDiagnosticSuite.update(CLIParser.Instance.ParseLine<string>(line));
                runningDiag.update(CLIParser.Instance.ParseLine<string>(line));

                doScanResponse.FinalResultCode = runningDiagnosticSuite.FinalResultCode;

                // Without a callback, lines that arrive before any test is running are skipped.
                if (partialResponseFunction == null && runningDiag.State == RunningDiagnostic.RunningState.Null)
                {
                    return true;
                }

                var currentTest = runningDiag.TestId;
                // A suite-begin line resets the suite result code and forces the test id to "-1",
                // so no test is matched for that line.
                if (line.Contains("BeginDiagSuite"))
                {
                    runningDiagnosticSuite.ResultCode = "";
                    currentTest = "-1";
                }
                // The test is looked up by id and by module name, which must equal the lower-cased
                // suite name; a shallow copy is used, and an unmatched line gets a placeholder
                // with id "-1".
                TestInformation testInfo, testFromFile =
                    testInfos.FirstOrDefault(x => x.Id == currentTest
                                                    && x.ModuleName == runningDiagnosticSuite.Name.ToLowerInvariant());
                if (testFromFile != null)
                {
                    testInfo = testFromFile.ShallowCopy();
                }
                else
                {
                    testInfo = new TestInformation();
                    testInfo.Id = "-1";
                }
                
                try
                {
                    // The group verdict is set only once: when the suite has ended with a result
                    // code and the last updated group has no result code yet.
                    if (runningDiagnosticSuite.State == DiagnosticSuite.RunningState.Ended
                    && lastExecutedGroup != null
                    && string.IsNullOrEmpty(lastExecutedGroup.ResultCode)
                    && !string.IsNullOrEmpty(runningDiagnosticSuite.ResultCode))
                    {
                        lastExecutedGroup.ResultCode = runningDiagnosticSuite.ResultCode;

                        // The group counts as passed only when the suite's AnyFailedTest value
                        // equals "001"; any other value marks both the group and the whole scan as
                        // failed.
                        if (runningDiagnosticSuite.AnyFailedTest != null
                        && runningDiagnosticSuite.AnyFailedTest.Equals("001"))
                        {
                            lastExecutedGroup.ResultDescription = TranslationToken.GROUP_RESULT_SUCCESS;
                            if (doScanResponse.ResultDescription == null
                            && doScanResponse.ResultDescription != TranslationToken.FINAL_RESULT_CODE_FAIL)
                            {
                                doScanResponse.ResultDescription = TranslationToken.FINAL_RESULT_CODE_SUCCESS;
                            }
                        }
                        else
                        {
                            doScanResponse.ResultDescription = TranslationToken.FINAL_RESULT_CODE_FAIL;
                            lastExecutedGroup.ResultDescription = TranslationToken.GROUP_RESULT_FAIL;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Error, "[Exception] Result Description: " + ex.Message);
                }
                
                    // Finds the scan response whose first group has the suite's module; each
                    // response must therefore have at least one group, or ElementAt(0) throws.
                    var response = doScanResponse.Responses.FirstOrDefault(x => x.GroupResults.ElementAt(0).ModuleName == runningDiagnosticSuite.Name.ToLowerInvariant());

                if (response != null)
                {
                    response.PercentageComplete = runningDiagnosticSuite.Progress;
                }

                // Per-test updates happen only for a known test inside a response that was found.
                if (testInfo.Id != "-1" && response != null)
                {
                    testResult = CreateTestResult(testInfo, runningDiag, watcher);

                    // Matches the stored test by the id part extracted from its full id, which
                    // must have the six-part form GetIdByOrginalValue expects.
                    var group = response.GroupResults.FirstOrDefault(x => x.Id == testInfo.GroupId);

                    var currentTestResult = group.TestResults.FirstOrDefault(x => 
                        GetIdByOrginalValue(x.Id) == testInfo.Id);

                    // Changes are detected before the stored test is overwritten, and they decide
                    // below whether an intermediate message is sent.
                    var isPercentageChanged = currentTestResult.PercentageComplete != testResult.PercentageComplete;
                    var isResultChanged = currentTestResult.Result != testResult.Result;

                    currentTestResult.Description = testResult.Description;
                    currentTestResult.EllappsedMilliseconds = testResult.EllappsedMilliseconds;
                    currentTestResult.Id = testResult.Id;
                    currentTestResult.ModuleName = testResult.ModuleName;
                    currentTestResult.PercentageComplete = testResult.PercentageComplete;
                    currentTestResult.Result = testResult.Result;

                    // Remembered so the suite-end branch above can set this group's verdict when
                    // the suite finishes.
                    lastExecutedGroup = group;

                    // A finished test is removed from the lookup list and the tracker's test id
                    // reset, so later lines cannot update it again.
                    if (runningDiag.State == RunningDiagnostic.RunningState.Ended)
                    {
                        var toRemove = testInfos.FirstOrDefault(x => x.Id == testInfo.Id);
                        testInfos.Remove(toRemove);
                        runningDiag.TestId = "-1";
                        _totalTestsExecuted++;
                        _testsExecuted = _totalTestsExecuted;
                    }

                    // Sends only when something changed, or progress is 0 or 100, and at least
                    // 2000 ms have passed since the last send; for example a change 1500 ms after
                    // a send is skipped and logged, while the next one at 2100 ms is sent.
                    var isNewTimeFrame = watcher.ElapsedMilliseconds - _lastElapsedMilliseconds >= MIN_TIME_BETWEEN_RESPONSES;
                    var isKeyPercentageMessage = kPercentagesToSendIntermediateMessage.Contains(testResult.PercentageComplete);

                    if ((isPercentageChanged || isResultChanged || isKeyPercentageMessage) && isNewTimeFrame)
                    {                        
                        _lastElapsedMilliseconds = watcher.ElapsedMilliseconds;

                        // After CancelScan no more intermediate responses are pushed, even if the
                        // CLI still produces lines.
                        if (!_currentExecutionCTS.Token.IsCancellationRequested) 
                        {
                            partialResponseFunction?.Invoke(doScanResponse);
                        }
                    }
                    else
                    {
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[RunAllTests.diagnosticResponder] Intermediate message skipped! " +
                            $"isPercentageChanged: {isPercentageChanged}, isResultChanged: {isResultChanged}, isNewTimeFrame: {isNewTimeFrame}, " +
                            $"isKeyPercentageMessage: {isKeyPercentageMessage}\n" +
                            $"doScanResponse: {doScanResponse.ToJson()}");
                    }
                    _testsExecuted = _totalTestsExecuted;
                }

                return true;
            }, CancellationToken.None, _currentExecutionCTS.Token, cliConfig);

            //Send 100%

            isFinalizingScan = true;

            try
            {
                // Waiting the full gap keeps this last intermediate message at least 2 seconds
                // after any throttled one sent by the callback.
                Thread.Sleep(MIN_TIME_BETWEEN_RESPONSES);

                partialResponseFunction?.Invoke(doScanResponse);

                _testsExecuted++;

                watcher.Stop();

                // When no suite verdict was set while lines were read, the verdict is derived from
                // the tests: any Fail makes the scan fail, otherwise it passes.
                if (doScanResponse.ResultDescription == null)
                {
                    if (!doScanResponse.Responses.Exists(x => x.GroupResults.Exists(y => y.TestResults.Exists(t => t.Result == TestResultType.Fail))))
                    {
                        doScanResponse.ResultDescription = TranslationToken.FINAL_RESULT_CODE_SUCCESS;
                    }
                    else
                    {
                        doScanResponse.ResultDescription = TranslationToken.FINAL_RESULT_CODE_FAIL;
                    }
                }

                doScanResponse.PercentageComplete = 100;
                // Stored so DoScan returns it and so its error path can still return it.
                _finalResponse = doScanResponse; //store the response
                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[Final Response] RunAllTests: " + doScanResponse.ToJson());
                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[end] RunAllTests");

                return doScanResponse;
            }
            finally
            {
                isFinalizingScan = false;
            }
        }

        /// <summary>
        /// Produces one parsed TestInformation per pending test, tagged with its group id and
        /// module name, for matching CLI lines to tests; tests whose id cannot be parsed are marked
        /// NotTested at 100 percent instead.
        /// </summary>
        private List<TestInformation> BuildTestInfoList(DoScanResponse doScanResponse)
        {
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[start] BuildTestInfoList");
            var testList = new List<Tuple<string, TestResult>>();

            // Groups with a preset result code are the ones BuildResultList rejected, so they are
            // skipped here.
            foreach (var group in doScanResponse.Responses
                                                .SelectMany(x => x.GroupResults)
                                                .Where(y => y.ResultCode == null))
            {
                foreach (var test in group.TestResults)
                {
                    TestInformation t = TestInformation.FromLSCOutputLine(test.Id);
                    if (t == null)
                    {
                        test.PercentageComplete = 100;
                        test.EllappsedMilliseconds = 0;
                        test.Result = TestResultType.NotTested;
                        _testsExecuted++;
                    }
                    else
                    {
                        var pair = new Tuple<string, TestResult>(group.Id, test);
                        testList.Add(pair);
                    }
                }
            }

            var testInformationList = new List<TestInformation>();

            // Each id is parsed a second time here; only ids that parsed above are in testList.
            foreach (var item in testList)
            {
                var t = TestInformation.FromLSCOutputLine(item.Item2.Id);

                if (t != null)
                {
                    t.GroupId = item.Item1;
                    t.ModuleName = item.Item2.ModuleName;
                    testInformationList.Add(t);
                }
            }
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[end] BuildTestInfoList");
            return testInformationList;
        }

        /// <summary>
        /// Builds one ScanResponse per request with one group per distinct GroupId and an empty
        /// result for each test; groups whose id does not match the allowed pattern are filled in
        /// at once as not tested.
        /// </summary>
        private List<ScanResponse> BuildResultList(DoScanRequest doScanRequest)
        {
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[start] BuildResultList");
            var scanResponseList = new List<ScanResponse>();
            var groupResultsList = new List<GroupResult>();
            var testResultsList = new List<TestResult>();
            try
            {
                foreach (var scanRequest in doScanRequest.Requests)
                {
                    // The Count filter keeps every group, since GroupBy never yields an empty
                    // group.
                    var group = scanRequest.Tests.GroupBy(t =>
                        t.GroupId).Where(l =>
                            l.Count() > 0);

                    // The same working lists are reused for every response and group; copies are
                    // taken below so each result keeps its own list.
                    groupResultsList.Clear();

                    foreach (var grupByGroupId in group)
                    {
                        //invalid id
                        //example of valid id: legacy_test13453_id
                        if (!System.Text.RegularExpressions.Regex.IsMatch(grupByGroupId.ElementAt(0).GroupId, "^[a-zA-Z0-9_-]+$"))
                        {
                            testResultsList.Clear();
                            foreach (var test in grupByGroupId)
                            {
                                testResultsList.Add(new TestResult
                                {
                                    Result = TestResultType.NotTested,
                                    Description = TranslationToken.TEST_RESULT_NA,
                                    EllappsedMilliseconds = 0,
                                    Id = test.Id,
                                    PercentageComplete = 100
                                });

                                _testsExecuted++;
                            }

                            // The preset result code on this group makes BuildTestInfoList skip
                            // it, so no CLI argument is built for it.
                            groupResultsList.Add(new GroupResult()
                            {
                                Id = grupByGroupId.ElementAt(0).GroupId,
                                ResultCode = TranslationToken.TEST_RESULT_NA,
                                ResultDescription = TranslationToken.TEST_RESULT_NA,
                                TestResults = new List<TestResult>(testResultsList)
                            });

                            continue;
                        }

                        testResultsList.Clear();
                        foreach (var test in grupByGroupId)
                        {
                            testResultsList.Add(new TestResult
                            {
                                Id = test.Id,
                                ModuleName = test.ModuleName
                            });

                            _testsExecuted++;
                        }

                        // The group's module name is taken from its first test and is what
                        // RunAllTests compares with the suite name.
                        groupResultsList.Add(new GroupResult()
                        {
                            Id = grupByGroupId.ElementAt(0).GroupId,
                            TestResults = new List<TestResult>(testResultsList),
                            ModuleName = testResultsList.ElementAt(0).ModuleName
                        });
                    }

                    var response = new ScanResponse
                    {
                        CurrentLoop = 1,
                        GroupResults = new List<GroupResult>(groupResultsList)
                    };

                    scanResponseList.Add(response);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[Exception] Error building ScanResponse list: " + ex.Message);
                // Any failure while building is rethrown as a new exception without the original
                // message, after logging it.
                throw new Exception();
            }
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[end] BuildResultList");
            return scanResponseList;
        }

        public string GetContractVersion()
        {
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "GetContractVersion");
            // Returns the plugin info as compact JSON.
            var contractVersionToken = JObject.FromObject(_pluginInfo);
            return contractVersionToken.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Cancels whichever run is current; the request argument is not read.
        /// </summary>
        public async Task<string> CancelScan(string request)
        {
            var task = Task.Run(() =>
            {
                // restore last data on  addinsettings
                if (CLIRun.Instance.CurrentDiagnosticType == DiagnosticType.Scan)
                {
                    _addinSettingsManager.SetLastScanDate(_lastScanDate);
                }

                var processId = CLIRun.Instance.StopCli();
                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"BaseContract.cs: finished Stop for {CLIRun.Instance.CurrentDiagnosticType.ToString()} with code {processId}");

                var ret = new CancelScanResponse();
                // The status is FAIL only when no scan or recover run has ever created a token
                // source on this instance; after that it is OK, whether or not anything is still
                // running.
                if (_currentExecutionCTS != null)
                {
                    ret.CancelStatus = "OK";
                    // Clears the save flag before cancelling, together with stopping the CLI
                    // above.
                    SaveScanResult = false;
                    _currentExecutionCTS.Cancel();
                }
                else
                {
                    ret.CancelStatus = "FAIL";
                }
                return JsonConvert.SerializeObject(ret);
            });
            return await task;
        }

        /// <summary>
        /// Lists storage devices that can have bad sectors recovered, using the storage category
        /// cached by GetItemsToScan for names and tests and saving the UDIs of supported devices in
        /// the settings.
        /// </summary>
        public Tuple<int, string> GetDevicesRecoverBadSectors()
        {
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[start] GetDevicesRecoverBadSectors");
            var theInstance = CLIRun.Instance;

            var cliTimeout = 0;

            // Polls every 500 ms; after 20 polls, about 10 seconds, the running CLI is sent Ctrl+C
            // and waited for.
            while (theInstance.IsDiagRunning)
            {
                cliTimeout++;
                Thread.Sleep(500);

                if (cliTimeout >= 20) // 10 seconds
                {
                    theInstance.KillProcessWithCtrlC();
                    theInstance.WaitDiagFinish(false);
                    break;
                }
            }

            var getDevicesRecoverBadSectorsOutput = new StringBuilder();

            _semaphore.WaitOne();

            try
            {
                var getDevicesRecoverBadSectorsResult = theInstance.RunGetDevicesRecoverBadSector((line) =>
                {
                    getDevicesRecoverBadSectorsOutput.AppendLine(line);
                    return true;
                });

                // A non-zero CLI code is returned with its description, and the semaphore is still
                // released by the finally.
                if (getDevicesRecoverBadSectorsResult != 0)
                {
                    return Tuple.Create(getDevicesRecoverBadSectorsResult, ResponseHelper.GetDescription(getDevicesRecoverBadSectorsResult));
                }
            }
            finally
            {
                _semaphore.Release();
            }

            // Each parsed item is a pair whose first value is compared with group ids and whose
            // second with group names below.
            var itemsStorage = CLIParser.Instance.ParseGetDevicesRecoverBadSector(getDevicesRecoverBadSectorsOutput.ToString());

            var itemsToScanResponse = new ItemsToScanResponse
            {
                MapContractName = new List<KeyValuePair>(), 
                CategoryInformation = new List<CategoryInformation>()
            };

            // Update information from cache
            var categoryInformation = ListCategoryInformation.FirstOrDefault(x => x.Id == "storage");

            if (categoryInformation != null)
            {
                var informationCategory = new CategoryInformation
                {
                    Name = categoryInformation.Name,
                    Id = categoryInformation.Id,
                    Module = categoryInformation.Module,
                    Description = categoryInformation.Description,
                    Version = "Version",
                    ImageData = "TDB",
                    Groups = new List<Group>()
                };

                var devicesSupported = new List<string>();
               
                foreach (var device in itemsStorage)
                {
                    // Two lookups: by name to decide which cached group is offered, and by id to
                    // decide which UDI is recorded as supported.
                    var groupCache = categoryInformation.Groups.FirstOrDefault(x => x.Name == device.Item2);
                    var groupUpdated = categoryInformation.Groups.FirstOrDefault(x => x.Id == device.Item1);

                    if (groupUpdated != null)
                    {
                        devicesSupported.Add(groupUpdated.Udi);
                    }

                    if (groupCache != null)
                    {
                        // A cached group is offered only if one of its tests has RANDOM_SEEK in
                        // its id.
                        var foundRandomSeek = groupCache.Tests.Exists(x => x.Id.Contains("RANDOM_SEEK"));
                        if (foundRandomSeek)
                        {
                            informationCategory.Groups.Add(groupCache);
                        }
                    }
                }

                // The saved list is cleared and then replaced with the UDIs joined by semicolons,
                // which is an empty string when none matched.
                _addinSettingsManager.ClearSavedRBSDevicesSupported();
                _addinSettingsManager.SetRBSDevicesSupported(string.Join(";", devicesSupported));
                itemsToScanResponse.CategoryInformation.Add(informationCategory);
            }

            var itemsToScanResponseJson = itemsToScanResponse.ToJson();
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[end] GetDevicesRecoverBadSectors");
            return Tuple.Create(0, itemsToScanResponseJson);
        }

        /// <summary>
        /// Stops any running CLI and waits for it to exit, like DoScan, then recovers the requested
        /// devices on the thread pool under the semaphore.
        /// </summary>
        public async Task<string> DoRecoverBadSectors(string request, Action<VantageService.Utilities.Contract.Response> intermediateResponseFunction)
        {
            CLIRun.Instance.StopCli();
            WaitCLIToExit(intermediateResponseFunction);
            CLIRun.Instance.CurrentDiagnosticType = DiagnosticType.RecoverBadSector;

            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[start] Do-RecoverBadSectors");
            var trimmedRequest = StringUtils.TrimLineBreak(request);
            var recoverBadSectorsRequest =
                JsonConvert.DeserializeObject<RecoverBadSectorsRequest>(trimmedRequest);

            Func<DoRecoverBadSectorsResponse, bool> responseFunctionWrapper = (doRecoverBadSectorsResponse) =>
            {
                if (intermediateResponseFunction != null)
                {
                    var intermediateResponse = new VantageService.Utilities.Contract.Response
                    {
                        Payload = doRecoverBadSectorsResponse.ToJson(),
                    };
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[DoRecoverBadSectors] responseFunctionWrapper: " + JsonConvert.SerializeObject(intermediateResponse));
                    intermediateResponseFunction(intermediateResponse);
                }

                return true;
            };



            // The task returns the response JSON on success and null after a cancellation or any
            // other exception.
            var task = Task.Run(() =>
            {
                _semaphore.WaitOne();

                try
                {

                    var tupleResult = StartRecoverBadSector(recoverBadSectorsRequest, responseFunctionWrapper);

                    // Item2 is the CLI return code, 1 after an exception. On anything but 1, devices
                    // still in Testing are reported as Pass at 100%.
                    if (tupleResult.Item2 != 1)
                    {
                        foreach (var deviceResponse in tupleResult.Item1.Devices)
                        {
                            if (deviceResponse.Status == TestResultType.Testing)
                            {
                                deviceResponse.Status = TestResultType.Pass;
                                deviceResponse.PercentageComplete = 100;
                            }
                        }
                    }
                    return tupleResult.Item1.ToJson();
                }
                catch (OperationCanceledException ex)
                {
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "Do-RecoverBadSectors cancelled: " + ex.Message);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Error, "Do-RecoverBadSectors: there was an exception " + ex.Message);
                }
                finally
                {
                    _semaphore.Release();
                }

                return null;
            });

            
            // Awaited without a catch here, so only a fault outside the task's own handlers would
            // reach the caller.
            var finalResponse = await task;
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[end] Do-RecoverBadSectors");
            CLIRun.Instance.CurrentDiagnosticType = DiagnosticType.None;
            return finalResponse;
        }

        /// <summary>
        /// Runs the recover CLI for all requested devices and keeps one response entry per device
        /// in request order, updating the entry whose index the parser reports and pushing
        /// throttled copies; it returns the response with the CLI return code, or with 1 after an
        /// exception.
        /// </summary>
        public (DoRecoverBadSectorsResponse, int) StartRecoverBadSector(RecoverBadSectorsRequest recoverBadSectorsRequest,
            Func<DoRecoverBadSectorsResponse, bool> partialResponseFunction)
        {
            var doRecoverBadSectorsResponse = new DoRecoverBadSectorsResponse()
            {
                Devices = new List<RecoverBadSectorsResponse>()
            };

            try
            {
                // Makes a new token source, so CancelScan targets this run.
                CreateCurrentCancellationTokenSource();
                var runningBadSectorsTool = new BadSectorsSuite();
                Stopwatch watcher = Stopwatch.StartNew();

                var lastPercentageSent = -1;
                BadSectorsSuite.RunningState lastBadSectorsSuiteState = BadSectorsSuite.RunningState.Null;
                _lastElapsedMilliseconds = 0;

                // Entries are added in request order because CurrentDeviceInRecover is used as an
                // index into this list.
                foreach (var deviceId in recoverBadSectorsRequest.Devices)
                {
                    var responseObj = new RecoverBadSectorsResponse()
                    {
                        DeviceId = deviceId,
                        Status = TestResultType.NotStarted,
                        PercentageComplete = 0
                    };
                    doRecoverBadSectorsResponse.Devices.Add(responseObj);
                }

                int returnCode = CLIRun.Instance.RunDevicesRecoverBadSector(recoverBadSectorsRequest.Devices, (line) =>
                {
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[DoRecoverBadSectors] recoverBadSectorsResponder: " + line);

                    // Because && binds tighter than ||, the first condition is the pair "no
                    // callback and tracker not started"; separator, blank, banner and prompt lines
                    // are always ignored.
                    if (partialResponseFunction == null && runningBadSectorsTool.State == BadSectorsSuite.RunningState.Null
                            || line.Contains("======")
                            || string.IsNullOrWhiteSpace(line)
                            || line.Contains("Evritra Solution Center")
                            || line.Contains("Press"))
                    {
                        return true;
                    }

                    runningBadSectorsTool.update(CLIParser.Instance.ParseBadSectorsLine(line));

                    var currentDevice = runningBadSectorsTool.CurrentDeviceInRecover;

                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info,
                        $"[DoRecoverBadSectors] currentDevice: {currentDevice}");

                    // -1 means no device is being recovered yet, so no entry is updated.
                    if (currentDevice == -1)
                    {
                        return true;
                    }

                    var diffFromLastElapsedMilliseconds = watcher.ElapsedMilliseconds - _lastElapsedMilliseconds;
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info,
                        $"[DoRecoverBadSectors] watcher.ElapsedMilliseconds - _lastElapsedMilliseconds: {diffFromLastElapsedMilliseconds}");

                    var isPercentageChanged = lastPercentageSent != runningBadSectorsTool.Progress;
                    var isNewTimeFrame = diffFromLastElapsedMilliseconds >= MIN_TIME_BETWEEN_RESPONSES;
                    var isStateChanged = lastBadSectorsSuiteState != runningBadSectorsTool.State;

                    // A message goes out when progress changed and at least 2000 ms passed, or
                    // whenever the state changed regardless of time; for example progress moving
                    // from 10 to 11 only 800 ms after the last send is held back.
                    var isNewMessage = (isPercentageChanged && isNewTimeFrame) || isStateChanged;

                    // The entry is updated on every accepted line, so any later message, and the
                    // returned response, carries the latest values even for skipped updates.
                    doRecoverBadSectorsResponse.Devices[currentDevice].DeviceName = runningBadSectorsTool.CurrentDeviceName;
                    doRecoverBadSectorsResponse.Devices[currentDevice].ElapsedTime = runningBadSectorsTool.TimeSpent;
                    doRecoverBadSectorsResponse.Devices[currentDevice].NumberOfSectors = runningBadSectorsTool.ReadSectors;
                    doRecoverBadSectorsResponse.Devices[currentDevice].NumberOfBadSectors = runningBadSectorsTool.BadSectors;
                    doRecoverBadSectorsResponse.Devices[currentDevice].NumberOfNonFixedSectors = runningBadSectorsTool.NonFixedSectors;
                    doRecoverBadSectorsResponse.Devices[currentDevice].PercentageComplete = runningBadSectorsTool.Progress;
                    doRecoverBadSectorsResponse.Devices[currentDevice].Status = GetRecoverBadSectorsStatus(runningBadSectorsTool);

                    // The three throttle references are updated only when a message is actually
                    // sent.
                    if (isNewMessage)
                    {
                        _lastElapsedMilliseconds = watcher.ElapsedMilliseconds;
                        lastPercentageSent = runningBadSectorsTool.Progress;
                        lastBadSectorsSuiteState = runningBadSectorsTool.State;
                        partialResponseFunction?.Invoke(doRecoverBadSectorsResponse);
                    }

                    return true;
                }, CancellationToken.None, _currentExecutionCTS.Token);

                LogUtil.Logger.Log(LogUtil.Logger.Level.Debug, "StartRecoverBadSector: Response " + JsonConvert.SerializeObject(doRecoverBadSectorsResponse));

                return (doRecoverBadSectorsResponse, returnCode);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error, "StartRecoverBadSector: there was an exception " + ex.Message);
            }

            LogUtil.Logger.Log(LogUtil.Logger.Level.Debug, "StartRecoverBadSector: Incomplete Response " + JsonConvert.SerializeObject(doRecoverBadSectorsResponse));

            // After an exception, the cancelled code 1 is returned, so DoRecoverBadSectors does not
            // turn unfinished devices in Testing into Pass.
            return (doRecoverBadSectorsResponse, 1);
        }

        /// <summary>
        /// Any sector left unfixed makes the device NonFixable whatever status the tool reports.
        /// </summary>
        private TestResultType GetRecoverBadSectorsStatus(BadSectorsSuite badSectorsTool)
        {
            if (badSectorsTool.NonFixedSectors > 0)
            {
                return TestResultType.NonFixable;
            }
            return badSectorsTool.Status;
        }
        
        /// <summary>
        /// Finds the module for a device list: the first device, in list order, that has a test
        /// whose original value contains a module's Key selects that module, trying modules in
        /// their list order.
        /// </summary>
        private Tuple<CategoryData, string> CategoryForTestGroup(List<LSCWrapper.Resources> devices, string testGroup)
        {
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[start] CategoryForTestGroup");
            foreach (var d in devices)
            {
                foreach (var module in _availableModules)
                {
                    if (d.TestList.Where(x => x.OriginalValue.Contains(module.Key)).Count() > 0)
                    {
                        var descriptions = new Dictionary<string, string>()
                        {
                            {"extended", module.ExtendedDescription},
                            {"quick", module.QuickDescription},
                        };

                        string description;

                        // Only "quick" and "extended" have descriptions; any other group name,
                        // "full" included, leaves the description null.
                        descriptions.TryGetValue(testGroup.Trim().ToLowerInvariant(), out description);

                        return new Tuple<CategoryData, string>(new CategoryData()
                        {
                            Name = module.ModuleName,
                            Id = module.ModuleId,
                            Description = description
                        }, module.ContractName);
                    }
                }

            }
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[end] CategoryForTestGroup");
            // Returned when no test of any device contains any module key, and the caller then
            // drops that device list.
            return null;
        }

        /// <summary>
        /// Quick keeps tests with diagnostic id "1", Extended keeps id "2", Full keeps every test,
        /// and any other value throws, which GetItemsToScan turns into result code 1.
        /// </summary>
        private bool CheckTestGroup(TestType type, TestInformation testInfo)
        {
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[start] CheckTestGroup");
            switch (type)
            {
                case TestType.Quick:
                    return testInfo.DiagnosticId == "1";
                case TestType.Extended:
                    return testInfo.DiagnosticId == "2";
                case TestType.Full:
                    return true;
                default:
                    throw new Exception(string.Format("Invalid Test Group {0}", type));
            }
        }

        /// <summary>
        /// Builds the current result of one test: progress from the tracker, elapsed time from the
        /// scan-wide stopwatch rather than per test, and Testing until the test has both reached
        /// 100 percent and ended.
        /// </summary>
        private TestResult CreateTestResult(TestInformation testInfo,
        RunningDiagnostic runningDiag,
        Stopwatch watcher)
        {
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[start] CreateTestResult");
            var testResult = new TestResult
            {
                Id = testInfo.OriginalValue,
                PercentageComplete = runningDiag.Progress,
                EllappsedMilliseconds = watcher.ElapsedMilliseconds
            };

            if (runningDiag.Progress == 100 && runningDiag.State == RunningDiagnostic.RunningState.Ended)
            {
                TestResultType result = TestResultType.NotTested;
                // The CLI result text is title-cased before parsing, so for example "pass" is read
                // as "Pass" and matched against the enum names.
                Enum.TryParse(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(runningDiag.ResultString), out result);
                testResult.Result = result;
            }
            else
            {
                testResult.Result = TestResultType.Testing;
            }
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[end] CreateTestResult");
            return testResult;
        }

        /// <summary>
        /// Splits the trimmed id on ":::" and "." with empty pieces removed, requires exactly six
        /// pieces and returns the fourth; for example "a:::b:::c:::d:::e:::f" gives "d", and a line
        /// with five or seven pieces throws.
        /// </summary>
        private string GetIdByOrginalValue(string line)
        {
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "[start] GetIdByOrginalValue");
            var trimmedLine = line.Trim();
            string[] tokens = trimmedLine.Split(new[] { ":::", "." }, StringSplitOptions.RemoveEmptyEntries);

            if (tokens.Length != 6)
            {
                throw new Exception("Unable to parse line: " + line);
            }

            return tokens[3];
        }

        /// <summary>
        /// Waits for any CLI run to finish before reading the log, and on any error answers that
        /// there are no previous results.
        /// </summary>
        public async Task<string> GetPreviousResults()
        {
            var task = Task.Run(() =>
            {
                try
                {
                    CLIRun.Instance.WaitDiagFinish(false);
                    return JsonConvert.SerializeObject(BuildPreviousResults());
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Error, "[GetPreviousResults]: " + ex.Message);
                    LoggerUtils.LogStackTraceIfDebug(ex);
                    return JsonConvert.SerializeObject(new PreviousResults { hasPreviousResults = false });
                }
            });
            return await task;
        }

        /// <summary>
        /// Waits for any CLI run to finish first; unlike GetPreviousResults, errors from the wait
        /// propagate to the caller.
        /// </summary>
        public async Task<string> GetScanLog(ScanLogConfig scanLogConfig)
        {
            var task = Task.Run(() =>
            {
                CLIRun.Instance.WaitDiagFinish(false);
                return JsonConvert.SerializeObject(BuildScanLog(scanLogConfig));
            });
            return await task;
        }

        /// <summary>
        /// Converts the diagnostic log into previous results only when a last scan date is stored;
        /// otherwise, or after an error, the new empty object is returned.
        /// </summary>
        public PreviousResults BuildPreviousResults()
        {
            var preResult = new PreviousResults();
            try
            {
                if (!string.IsNullOrEmpty(_addinSettingsManager.GetLastScanDate()))
                {
                    var regToPrevResult = new DiagLogConvert(_addinSettingsManager);
                    preResult = regToPrevResult.PreviousResultObject();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error, "[buildPreviousResults]: " + ex.Message);
            }
            finally
            {
                // if there isnt a previous response with the modulesResults
                if (string.IsNullOrEmpty(_addinSettingsManager.GetLastScanDate()))
                {
                    preResult.hasPreviousResults = preResult.modulesResults.Count > 0;
                }
            }

            return preResult;
        }

        /// <summary>
        /// Returns an empty scan log when no last scan date is stored or when converting the log
        /// throws.
        /// </summary>
        private ScanLog BuildScanLog(ScanLogConfig scanLogConfig)
        {
            ScanLog scanLog = new ScanLog();
            try
            {
                if (!string.IsNullOrEmpty(_addinSettingsManager.GetLastScanDate()))
                {
                    var regToScanResult = new DiagLogConvertScanLog(_addinSettingsManager);
                    scanLog = regToScanResult.ScanLogObject(scanLogConfig);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error,"[buildScanLog]: " + ex.Message);
                scanLog = new ScanLog();
            }

            return scanLog;
        }

        /// <summary>
        /// Deletes four data folders and all their contents under an older base folder, skipping
        /// any that do not exist.
        /// </summary>
        private static void RemoveFilesFromLocalAppDataPath()
        {
            new List<string>
            {
                "ScanHistory",
                "ScheduleScan",
                "FinalScanResponse",
                "HardwareResourcesCache",
            }.ForEach(folder =>
            {
                string oldPath = Path.Combine(kOldBasePath, folder);
                if (Directory.Exists(oldPath))
                {
                    Directory.Delete(oldPath, true);
                }

            });
        }

        /// <summary>
        /// Releases the semaphore and the current token source.
        /// </summary>
        public void Dispose()
        {
            _semaphore.Dispose();

            if (_currentExecutionCTS != null)
            {
                _currentExecutionCTS.Dispose();
            }
        }

        /// <summary>
        /// Goes through the property setter, so the supplied list also replaces the cache file
        /// contents.
        /// </summary>
        public void SetListCategoryInformation(List<CategoryInformation> listCategoryInformation)
        {
            ListCategoryInformation = listCategoryInformation;
        }

        /// <summary>
        /// Name, id and description of the module matched by CategoryForTestGroup, returned
        /// together with the module's contract name.
        /// </summary>
        private class CategoryData
        {
            public string Name { get; set; }

            public string Id { get; set; }

            public string Description { get; set; }
        }
    }

}
