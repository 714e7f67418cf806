/*
 * Connects the host's editing and file-handling plugin interfaces to a native proxy library called
 * through P/Invoke. GetEditingActions reads a JSON config file from the assembly's folder,
 * resolves the product and offers one menu action per matching entry point. It also caches the
 * product, the debug flag and the total selected-file count in fields. GetTasks wraps the
 * selection in one task, and StartEditingTask later uses the cached product to build a native file
 * list and run the proxy communicator. GetSettings uses the cached file count to decide whether to
 * offer a batch option, which StartEditingTask reads back from the task settings.
 */
namespace CaptureOneSuite
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using PhaseOne.Plugin;
    using System.Reflection;
    using System.Text.Json;


    public class ONCaptureOnePlugin : IEditingPlugin, IFileHandlingPlugin, IActionSettings, IVariantProcessing
    {
        // plugin ids
        private static string kONVCBPluginIDPerfectLayers = "com.dortalin.vcb.perfectlayersplugin";
        /// <summary>
        /// Product name that replaces the config placeholder; mStandalone is false only when the
        /// resolved product equals this value.
        /// </summary>
        private static string kONProductPerfectPhotoSuite = "IXDAZO Photo RAW";

        // Version 2020
        private static string kONVCBPluginIDHDR = "com.dortalin.vcb.hdrplugin";
        private static string kONVCBPluginIDResize = "com.dortalin.vcb.resize";
        private static string kONVCBPluginIDPerfectPortrait = "com.dortalin.vcb.perfectportraitplugin";

        // settings keys
        private static string kSettingBatchAction = "com.ixdazo.batch_action";
        private static string kSettingValueBatchActionPauseOnFirstPhoto = "com.ixdazo.batch_action_value.pause_on_first_photo";
        private static string kSettingValueBatchActionPauseOnAllPhotos = "com.ixdazo.batch_action_value.pause_on_all_photos";
        private static string kSettingValueBatchActionUseAIAutoForAllFoundFaces = "com.ixdazo.batch_action_value.use_ai_auto_for_all_found_faces";

        // product key
        private static string kONProductKey = "ON_PRODUCT_KEY";

        // Menu and setting attributes
        private string mProduct;
        /// <summary>
        /// These three fields and mProduct are written by GetEditingActions and read by later calls
        /// on the same instance, so they hold values from the most recent action query.
        /// </summary>
        private bool mStandalone;
        private bool mDebug;
        private int mTotalFileCount;

        // batch actions
        private enum ONBatchAction
        {
            /// <summary>
            /// The numeric values are what StartEditingTask sends to the native side. The member
            /// names double as list option keys in GetSettings and are parsed back with
            /// Enum.TryParse, so renaming a member changes the stored setting value.
            /// </summary>
            None = 0,
            PauseOnFirstPhoto = 1,
            PauseOnAllPhotos = 2,
            UseAIAutoForAllFoundFaces = 3
        };

        #region C-Imports
        [DllImport("ONCoreFoundation20.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern void CFRelease(IntPtr inRef);

        /// <summary>
        /// Counts and indices are passed as 64-bit long, matching the loop index type used when
        /// reading result arrays.
        /// </summary>
        [DllImport("ONCoreFoundation20.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern long CFArrayGetCount(IntPtr inRef);

        [DllImport("ONCoreFoundation20.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CFArrayGetValueAtIndex(IntPtr inRef, long inIndex);

        [DllImport("ONCoreFoundation20.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern long CFStringGetLength(IntPtr inCFStringRef);

        /// <summary>
        /// Returns a communicator handle; StartEditingTask treats IntPtr.Zero as failure to create
        /// one.
        /// </summary>
        [DllImport("ONProxySupport20.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr ONProxyCommunicatorCreate2(string inProductKey, string inPluginID, string inHost);

        [DllImport("ONProxySupport20.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr ONProxyCommunicatorRelease(IntPtr inObject);

        [DllImport("ONProxySupport20.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr ONProxyCommunicatorCreateFileList();

        [DllImport("ONProxySupport20.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern void ONProxyCommunicatorAddFileToFileList(IntPtr inFileList, string inFile);

        [DllImport("ONProxySupport20.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int ONProxyCommunicatorProcessImages(IntPtr inCommunicator, IntPtr inFiles);

        /// <summary>
        /// Copies the string's UTF-16 characters into the caller's buffer; CFStringToString treats
        /// a return of 0 as success.
        /// </summary>
        [DllImport("ONProxySupport20.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int ONProxyCommunicatorGetCharacters(IntPtr inCFStringRef, Char[] inBuffer, long inBufLen);

        /// <summary>
        /// ONProxyCommunicatorConnect and ONProxyCommunicatorProcessImages both report success as
        /// 0, and StartEditingTask calls them in that order.
        /// </summary>
        [DllImport("ONProxySupport20.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int ONProxyCommunicatorConnect(IntPtr inCommunicator);

        [DllImport("ONProxySupport20.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr ONProxyCommunicatorResultImages(IntPtr inCommunicator);

        [DllImport("ONProxySupport20.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr ONProxyCommunicatorSetBatchAction(IntPtr inCommunicator, int inAction);
        #endregion

        #region helpers
        private bool isHDR(string inPluginID)
        {
            return inPluginID == ONCaptureOnePlugin.kONVCBPluginIDHDR;
        }

        private bool isPerfectLayers(string inPluginID)
        {
            return inPluginID == ONCaptureOnePlugin.kONVCBPluginIDPerfectLayers;
        }

        private bool isResize(string inPluginID)
        {
            return inPluginID == ONCaptureOnePlugin.kONVCBPluginIDResize;
        }

        private bool isPortrait(string inPluginID)
        {
            return inPluginID == ONCaptureOnePlugin.kONVCBPluginIDPerfectPortrait;
        }

        /// <summary>
        /// Only HDR entries are filtered. They need at least one key, and the count under the first
        /// key must be between 2 and 13 inclusive. For example, 1 → false, 5 → true, 14 → false.
        /// Any other plugin ID always returns true.
        /// </summary>
        private bool shouldAdd(string inPluginID, string[] inKeys, int inFileCount)
        {
            bool lShouldAdd = true;

            if (isHDR(inPluginID))
            {
                if (inKeys.Length < 1)
                {
                    lShouldAdd = false;
                }
                else if (inFileCount < 2 || inFileCount > 13)
                {
                    lShouldAdd = false;
                }
            }

            return lShouldAdd;
        }
        #endregion

        #region Overrides

        /// <summary>
        /// Builds the menu name from the display name and version year
        /// </summary>
        public string calcMenuName(string inName, bool inStandalone, bool inDebug, string inVersionYear)
        {
            // Joins the name and year with a space and adds a suffix in debug builds, e.g. "HDR"
            // and "2020" with debug on gives "HDR 2020 (Debug)".
            string lResult = inName;

            lResult += " ";
            lResult += inVersionYear;

            if (inDebug)
            {
                lResult += " (Debug)";
            }

            return lResult;
        }

        /// <summary>
        /// Sums the per-key counts across every key, e.g. {"a":3,"b":2} gives 5; an empty
        /// dictionary gives 0.
        /// </summary>
        public int countFiles(IDictionary<string, int> argInfo)
        {
            int lResult = 0;

            IEnumerator<string> lEnumerator = argInfo.Keys.GetEnumerator();
            while (lEnumerator.MoveNext())
            {
                lResult += argInfo[lEnumerator.Current];
            }

            return lResult;
        }

        /// <summary>
        /// Gets the actions a user can take 
        /// Right click on images in Capture One bring up a set of actions you can take
        /// the actions are calculated based on the number of selected files in the system.
        /// </summary>
        public IEnumerable<PluginAction> GetEditingActions(IDictionary<string, int> argInfo)
        {
            // The config is read and parsed again on every call; File.ReadAllText throws if the
            // file is not beside the assembly.
            string lJsonPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "CaptureOneconfig.json");
            CaptureOneConfig lConfig = JsonSerializer.Deserialize<CaptureOneConfig>(File.ReadAllText(lJsonPath));

            List<PluginAction> lTasks = new List<PluginAction>();

            string[] lKeys = argInfo.Keys.ToArray<string>();
            // lFileCount is the count under the first key only and drives HDR filtering, while
            // mTotalFileCount sums every key and is kept for GetSettings.
            var lFileCount = argInfo[lKeys[0]];

            mTotalFileCount = countFiles(argInfo);

            // determine product
            mProduct = lConfig.product;
            if (mProduct == kONProductKey) mProduct = kONProductPerfectPhotoSuite;

            mDebug = false;
            if (lConfig.deployment != null)
            {
                // The comparison is exact and case-sensitive, so only the value "debug" turns on
                // the debug suffix.
                if ( lConfig.deployment == "debug")
                    mDebug = true;
            }
            
            mStandalone = (mProduct != kONProductPerfectPhotoSuite);

            foreach (EntryPoint entry in lConfig.entry_points)
            {
                // An entry point is offered only when its products list contains the resolved
                // product, and it must then pass shouldAdd.
                if (entry.products.Contains(mProduct)) {

                    if (shouldAdd(entry.plugin_id, lKeys, lFileCount))
                    {
                        PluginAction lTask = new PluginAction(calcMenuName(entry.display_name, mStandalone, mDebug, lConfig.version_year), entry.plugin_id);

                        lTasks.Add(lTask);
                    }
                }
            }
            return lTasks;
        }

        /// <summary>
        /// Allocates a buffer of the string's native length and converts it. If the native copy
        /// reports a nonzero status, the result is an empty string.
        /// </summary>
        private string CFStringToString(IntPtr inCFString)
        {
            string lResult = "";

            var lLength = CFStringGetLength(inCFString);

            Char[] lBuf = new Char[lLength];

            if (ONProxyCommunicatorGetCharacters(inCFString, lBuf, lLength) == 0)
            {
                lResult = new string(lBuf, 0, (int)lLength);
            }

            return lResult;
        }

        /// <summary>
        /// handle editing one or more files
        /// </summary>
        public IEnumerable<FileHandlingPluginTask> GetTasks(PluginAction argPluginAction, IEnumerable<string> argFiles)
        {
            List<FileHandlingPluginTask> lResult = new List<FileHandlingPluginTask>();

            // The whole selection becomes one task with a fresh Guid, however many files were
            // passed.
            FileHandlingPluginTask lTask = new FileHandlingPluginTask(Guid.NewGuid(), argPluginAction, argFiles);
            lResult.Add( lTask );

            return lResult;
        }

        public PluginActionImageResult StartEditingTask(FileHandlingPluginTask argPluginTask, ReportProgress argProgress)
        {
            // Starts as an empty result, which is what the caller gets if creation, connection,
            // processing or result retrieval fails.
            PluginActionImageResult lResult = new PluginActionImageResult(Array.Empty<string>());

            var lFileList = ONProxyCommunicatorCreateFileList();

            var lPluginID = argPluginTask.PluginAction.Identifier;

            // add files to list
            foreach (var lFile in argPluginTask.Files)
            {
                ONProxyCommunicatorAddFileToFileList(lFileList, lFile);
            }

            // "capture_one" identifies the host to the proxy; mProduct must already have been set
            // by GetEditingActions.
            var lCom = ONProxyCommunicatorCreate2(mProduct, lPluginID, "capture_one");

            if (lCom != IntPtr.Zero)
            {
                object lBatchAction;

                // The setting holds the enum member name chosen in GetSettings, e.g.
                // "PauseOnAllPhotos" parses to 2. If the key is absent or the text does not parse,
                // no batch action is sent.
                if (argPluginTask.Settings.TryGetValue(kSettingBatchAction, out lBatchAction))
                {
                    ONBatchAction lAction = ONBatchAction.None;

                    if (Enum.TryParse<ONBatchAction>((string)lBatchAction, out lAction))
                    {
                        ONProxyCommunicatorSetBatchAction(lCom, (int)lAction);
                    }
                }

                if (ONProxyCommunicatorConnect(lCom) == 0)
                {
                    // Processing runs only after a successful connect; result images are fetched
                    // only when processing also returns 0.
                    if (ONProxyCommunicatorProcessImages(lCom, lFileList) == 0)
                    {
                        var lResults = ONProxyCommunicatorResultImages(lCom);

                        if (lResults != IntPtr.Zero)
                        {
                            List<string> lTempResults = new List<string>();

                            var lNumItems = CFArrayGetCount(lResults);

                            // Each array element is converted to a managed string in order, so
                            // result paths keep the order the proxy returned them in.
                            for (long i = 0; i < lNumItems; i++)
                            {
                                var lCFString = CFArrayGetValueAtIndex(lResults, i);

                                var lStr = CFStringToString(lCFString);

                                lTempResults.Add(lStr);
                            }

                            lResult = new PluginActionImageResult(lTempResults.ToArray<string>());
                        }
                    }
                }
            }

            // Both native objects are released after the branches above, whether or not processing
            // produced results.
            CFRelease(lFileList);
            ONProxyCommunicatorRelease(lCom);

            return lResult; 
        }
        #endregion

        #region Settings
        /// <summary>
        /// Returns null for HDR and Perfect Layers actions, and for any action when at most one
        /// file was counted. Otherwise it returns one group holding a batch list keyed by
        /// kSettingBatchAction. For example, with three files and the portrait plugin, the options
        /// are UseAIAutoForAllFoundFaces, PauseOnFirstPhoto and PauseOnAllPhotos, and the first is
        /// the default.
        /// </summary>
        public IEnumerable<ElementsGroup> GetSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues)
        {
            List<ElementsGroup> lResult = null;

            if (isHDR(argAction.Identifier))
            {
            }
            else if (isPerfectLayers(argAction.Identifier))
            {
            }
            else
            {
                if (mTotalFileCount > 1)
                {
                    if (isHDR(argAction.Identifier) == false && isPerfectLayers(argAction.Identifier) == false)
                    {
                        ListOption lPauseOnFirst = new ListOption(ONBatchAction.PauseOnFirstPhoto.ToString(), "Pause On First Photo");
                        ListOption lPauseOnAll = new ListOption(ONBatchAction.PauseOnAllPhotos.ToString(), "Pause on All Photos");
                        ListOption lUseAIAutoForAllFoundFaces = new ListOption(ONBatchAction.UseAIAutoForAllFoundFaces.ToString(), "Use AI Auto on All Found Faces");

                        List<ListOption> lOptions = new List<ListOption>();

                        // The AI option is offered only to the portrait plugin and becomes its
                        // default; other plugins default to pausing on the first photo.
                        if (isPortrait(argAction.Identifier))
                        {
                            lOptions.Add(lUseAIAutoForAllFoundFaces);
                        }

                        lOptions.Add(lPauseOnFirst);
                        lOptions.Add(lPauseOnAll);

                        var batchSetting = new ListItem(kSettingBatchAction, "Options", lOptions);

                        if (isPortrait(argAction.Identifier))
                        {
                            batchSetting.Value = lUseAIAutoForAllFoundFaces;
                        }
                        else
                        {
                            batchSetting.Value = lPauseOnFirst;
                        }

                        var group = new ElementsGroup("com.ixdazo", "IXDAZO Batch", new Element[] { batchSetting });

                        lResult = new List<ElementsGroup>();
                        lResult.Add(group);
                    }
                }
            }

            return lResult;
        }

        public bool UpdateSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues, string argUpdatedKey, object argUpdatedValue)
        {
            // Returning false tells the host that no other setting changed in response to an
            // update.
            return false;
        }

        public ValidationResult ValidateSettings(PluginAction argAction, IDictionary<string, object> argSettings)
        {
            // An empty ValidationResult is returned for every settings set.
            return new ValidationResult();
        }

        public ProcessingSettingsVisibility GetProcessingSettingsVisibilityForAction(PluginAction argAction)
        {
            // The host's processing settings are shown for every action.
            return ProcessingSettingsVisibility.Always;
        }

        #endregion
    }
}
