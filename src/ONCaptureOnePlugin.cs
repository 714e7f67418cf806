/*
 * Exposes external editing tools as host menu actions and hands the selected photos to the chosen
 * tool through native bridge DLLs. GetEditingActions reads the JSON config next to the assembly,
 * stores the product, debug flag and total file count in fields, and filters entry points by
 * product and by file count. GetSettings later reads that stored count to decide whether to offer
 * batch options, and StartEditingTask reads the stored product, so GetEditingActions must run on
 * the same instance first. StartEditingTask builds a native file list, opens a communicator,
 * applies any chosen batch action, and converts the returned native string array into the result
 * file paths.
 */
using PhaseOne.Plugin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;


namespace CaptureOneSuite
{

    public class ONCaptureOnePlugin : IEditingPlugin, IFileHandlingPlugin, IActionSettings, IVariantProcessing
    {
        /// <summary>
        /// Plugin IDs compared with each config entry point's plugin_id to choose per-tool rules in
        /// shouldAdd and GetSettings.
        /// </summary>
        private static string kONVCBPluginIDPerfectLayers = "com.dortalin.vcb.perfectlayersplugin";
        private static string kONProductPerfectPhotoSuite = "IXDAZO Photo RAW";
        private static string kONVCBPluginIDHDR = "com.dortalin.vcb.hdrplugin";
        private static string kONVCBPluginIDResize = "com.dortalin.vcb.resize";
        private static string kONVCBPluginIDPerfectPortrait = "com.dortalin.vcb.perfectportraitplugin";

        /// <summary>
        /// Settings key under which GetSettings publishes the batch list and from which
        /// StartEditingTask reads the chosen option.
        /// </summary>
        private static String kSettingBatchAction = "com.ixdazo.batch_action";

        private static String kSettingValueBatchActionPauseOnFirstPhoto = "com.ixdazo.batch_action_value.pause_on_first_photo";
        private static String kSettingValueBatchActionPauseOnAllPhotos = "com.ixdazo.batch_action_value.pause_on_all_photos";
        private static String kSettingValueBatchActionUseAIAutoForAllFoundFaces = "com.ixdazo.batch_action_value.use_ai_auto_for_all_found_faces";

        /// <summary>
        /// When the config product equals this value, GetEditingActions replaces it with
        /// kONProductPerfectPhotoSuite.
        /// </summary>
        private static String kONProductKey = "ON_PRODUCT_KEY";
        /// <summary>
        /// Set by GetEditingActions and passed as the product key when StartEditingTask creates the
        /// communicator.
        /// </summary>
        private String mProduct;
        /// <summary>
        /// True when the resolved product is anything other than kONProductPerfectPhotoSuite.
        /// </summary>
        private Boolean mStandalone;
        /// <summary>
        /// Turned on when the config deployment is "debug", which adds a " (Debug)" suffix to menu
        /// names.
        /// </summary>
        private Boolean mDebug = false;
        /// <summary>
        /// Sum of all counts in the last argInfo seen by GetEditingActions; GetSettings offers
        /// batch options only when it exceeds one.
        /// </summary>
        private int mTotalFileCount = 0;


        /// <summary>
        /// Strings are marshalled as UTF-16 wide strings, and native objects come back as opaque
        /// IntPtr handles.
        /// </summary>
        [DllImport("ONCoreFoundation27.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern void CFRelease(System.IntPtr inRef);

        [DllImport("ONCoreFoundation27.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Int64 CFArrayGetCount(System.IntPtr inRef);

        [DllImport("ONCoreFoundation27.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CFArrayGetValueAtIndex(System.IntPtr inRef, Int64 inIndex);

        [DllImport("ONCoreFoundation27.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Int64 CFStringGetLength(System.IntPtr inCFStringRef);

        [DllImport("ONProxySupport27.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr ONProxyCommunicatorCreate2([MarshalAs(UnmanagedType.LPWStr)]String inProductKey, [MarshalAs(UnmanagedType.LPWStr)]String inPluginID, [MarshalAs(UnmanagedType.LPWStr)]String inHost);

        [DllImport("ONProxySupport27.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr ONProxyCommunicatorRelease(System.IntPtr inObject);

        [DllImport("ONProxySupport27.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr ONProxyCommunicatorCreateFileList();

        [DllImport("ONProxySupport27.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern void ONProxyCommunicatorAddFileToFileList(System.IntPtr inFileList, [MarshalAs(UnmanagedType.LPWStr)]String inFile);

        /// <summary>
        /// Like the other int-returning bridge calls here, callers in this class treat a zero
        /// return as success.
        /// </summary>
        [DllImport("ONProxySupport27.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int ONProxyCommunicatorProcessImages(System.IntPtr inCommunicator, System.IntPtr inFiles);

        /// <summary>
        /// CFStringToString passes a buffer sized from CFStringGetLength and uses its contents only
        /// when this returns zero.
        /// </summary>
        [DllImport("ONProxySupport27.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int ONProxyCommunicatorGetCharacters(System.IntPtr inCFStringRef, [MarshalAs(UnmanagedType.LPArray)] Char[] inBuffer, Int64 inBufLen);

        [DllImport("ONProxySupport27.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int ONProxyCommunicatorConnect(System.IntPtr inCommunicator);

        [DllImport("ONProxySupport27.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr ONProxyCommunicatorResultImages(System.IntPtr inCommunicator);

        [DllImport("ONProxySupport27.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr ONProxyCommunicatorSetBatchAction(System.IntPtr inCommunicator, ONBatchAction inAction);

        private bool isHDR(String inPluginID)
        {
            return inPluginID == kONVCBPluginIDHDR;
        }

        private bool isPerfectLayers(String inPluginID)
        {
            return inPluginID == kONVCBPluginIDPerfectLayers;
        }

        private bool isResize(String inPluginID)
        {
            return inPluginID == kONVCBPluginIDResize;
        }

        private bool isPortrait(String inPluginID)
        {
            return inPluginID == kONVCBPluginIDPerfectPortrait;
        }
        /// <summary>
        /// Only the HDR tool has a rule: it needs at least one key and between 2 and 13 files. So 1
        /// or 14 files drop it, while 5 keep it; every other ID passes.
        /// </summary>
        private bool shouldAdd(String inPluginID, String[] inKeys, int inFileCount)
        {
            var ok = true;

            if (isHDR(inPluginID))
            {
                if (inKeys.Length < 1)
                {
                    ok = false;
                }
                else if (inFileCount < 2 || inFileCount > 13)
                {
                    ok = false;
                }
            }

            return ok;
        }

        /// <summary>
        /// Values reach the native bridge as ints. The option IDs in GetSettings are the member
        /// names, so Enum.TryParse in StartEditingTask maps a stored "PauseOnAllPhotos" back to 2.
        /// </summary>
        private enum ONBatchAction : int
        {
            None = 0,
            PauseOnFirstPhoto = 1,
            PauseOnAllPhotos = 2,
            UseAIAutoForAllFoundFaces = 3,
        };

        /// <summary>
        /// Builds the label from the name, a space and the version year, plus " (Debug)" when
        /// inDebug; for example, "Resize" with "V2" in debug gives "Resize V2 (Debug)".
        /// </summary>
        public String calcMenuName(String inName, Boolean inStandalone, Boolean inDebug, String inVersionYear)
        {
            var newMenuItem = inName;
            newMenuItem += " " + inVersionYear;
            if (inDebug)
            {
                newMenuItem += " (Debug)";
            }
            return newMenuItem;
        }

        /// <summary>
        /// Sums the per-key file counts, so {a:3, b:2} gives 5 and an empty dictionary gives 0.
        /// </summary>
        public int countFiles(IDictionary<String, int> argInfo) {
            int count = 0;
            foreach (var key in argInfo.Keys)
            {
                count += argInfo[key];
            }
            return count;
        }

        /// <summary>
        /// Runs whenever the host asks for menu items and refreshes the product, debug and count
        /// fields used by later calls. A missing config file makes File.ReadAllText throw.
        /// </summary>
        public IEnumerable<PluginAction> GetEditingActions(IDictionary<string, int> argInfo)
        {
            // The config is looked up beside the plugin assembly, not in the working directory.
            String configPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "CaptureOneconfig.json");
            String configJsonStr = File.ReadAllText(configPath);
            var config = JsonSerializer.Deserialize<CaptureOneConfig>(configJsonStr);

            var actions = new List<PluginAction>();

            var keys = argInfo.Keys.ToArray();
            // Only the first key's count drives shouldAdd; argInfo needs at least one key, or
            // keys[0] throws IndexOutOfRangeException.
            int fileCount = argInfo[keys[0]];

            mTotalFileCount = countFiles(argInfo);

            mProduct = config.product;
            if (mProduct == kONProductKey)
            {
                mProduct = kONProductPerfectPhotoSuite;
            }

            //Check config for deployment setting
            mDebug = false;
            if (config.deployment != null && config.deployment == "debug") {
                mDebug = true;
            }

            mStandalone = mProduct != kONProductPerfectPhotoSuite;

            foreach (var entrypoint in config.entry_points)
            {
                // An entry point appears only if its products list names the resolved product.
                if (entrypoint.products.Contains(mProduct))
                {
                    if (shouldAdd(entrypoint.plugin_id, keys, fileCount)){
                        actions.Add(new PluginAction(calcMenuName(entrypoint.display_name, mStandalone, mDebug, config.version_year), entrypoint.plugin_id));
                    }
                }
            }

            return actions;

        }

        /// <summary>
        /// Returns the native string's text, or an empty string when copying the characters fails;
        /// the buffer is sized in UTF-16 units from CFStringGetLength.
        /// </summary>
        private string CFStringToString(IntPtr inCFString)
        {
            string text = "";

            // First get the length of the string (in unicode characters)
            Int64 length = CFStringGetLength(inCFString);

            // Recover string text
            Char[] characters = new Char[length];
            if (ONProxyCommunicatorGetCharacters(inCFString, characters, length) == 0)
            {
                text = new string(characters, 0, (int)length);
            }
            return text;
        }

        public IEnumerable<FileHandlingPluginTask> GetTasks(PluginAction argPluginAction, IEnumerable<string> argFiles)
        {
            // All selected files go into one task, so StartEditingTask receives the whole
            // selection in a single call.
            var task = new FileHandlingPluginTask(Guid.NewGuid(), argPluginAction, argFiles);
            var tasks = new List<FileHandlingPluginTask>();
            tasks.Add(task);

            return tasks;
        }

        /// <summary>
        /// Returns an empty result unless the communicator is created, connecting and processing
        /// both return zero, and a result array comes back.
        /// </summary>
        public PluginActionImageResult StartEditingTask(FileHandlingPluginTask argPluginTask, ReportProgress argProgress)
        {
            PluginActionImageResult result = new PluginActionImageResult(new string[] { });

            // Make a file list
            IntPtr cfTaskFileList = ONProxyCommunicatorCreateFileList();

            var pluginId = argPluginTask.PluginAction.Identifier;

            foreach (var file in argPluginTask.Files)
            {
                ONProxyCommunicatorAddFileToFileList(cfTaskFileList, file);
            }

            // The host string is fixed, and pluginId is the action identifier taken from the
            // config entry point.
            IntPtr cfCommunicator = ONProxyCommunicatorCreate2(this.mProduct, pluginId, "capture_one");
            if (cfCommunicator != IntPtr.Zero) {
                //Add batch action if there is one.
                Object batchActionObj;

                // The setting holds the enum member name written by GetSettings; a value that does
                // not parse leaves the communicator without a batch action.
                if (argPluginTask.Settings.TryGetValue(kSettingBatchAction, out batchActionObj)) {
                    ONBatchAction batchActionValue;
                    if (Enum.TryParse((string)batchActionObj, out batchActionValue)) {
                        ONProxyCommunicatorSetBatchAction(cfCommunicator, batchActionValue);
                    }

                }

                // Connecting must succeed before images are processed, and results are read only
                // after processing returns zero.
                if (ONProxyCommunicatorConnect(cfCommunicator) == 0) {
                    if (ONProxyCommunicatorProcessImages(cfCommunicator, cfTaskFileList) == 0)
                    {
                        IntPtr cfResultImages = ONProxyCommunicatorResultImages(cfCommunicator);
                        if (cfResultImages != IntPtr.Zero) {
                            List<string> outFiles = new List<string>();

                            // Each element of the result array is read as a native string and
                            // added to the output paths in array order.
                            Int64 nFiles = CFArrayGetCount(cfResultImages);
                            for (Int64 ii = 0; ii < nFiles; ii++) {
                                IntPtr cfResultString = CFArrayGetValueAtIndex(cfResultImages, ii);
                                string bufStr = CFStringToString(cfResultString);
                                outFiles.Add(bufStr);
                            }
                            result = new PluginActionImageResult(outFiles.ToArray());
                        }
                    }
                }
            }

            // The file list is released on every path, including when the communicator could not
            // be created.
            CFRelease(cfTaskFileList);

            ONProxyCommunicatorRelease(cfCommunicator);

            return result;
        }

        /// <summary>
        /// Returns null for HDR and Perfect Layers, and when GetEditingActions last counted one
        /// file or fewer; otherwise it returns one group holding a batch list.
        /// </summary>
        public IEnumerable<ElementsGroup> GetSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues)
        {
            List<ElementsGroup> groups = null;

            if ( isHDR(argAction.Identifier) == false && isPerfectLayers(argAction.Identifier) == false && mTotalFileCount > 1)
            {
                var pauseOnFirstPhoto = new ListOption(ONBatchAction.PauseOnFirstPhoto.ToString(), "Pause On First Photo");
                var pauseOnAllPhotos = new ListOption(ONBatchAction.PauseOnAllPhotos.ToString(), "Pause on All Photos");
                var useAIAutoForAllFoundFaces = new ListOption(ONBatchAction.UseAIAutoForAllFoundFaces.ToString(), "Use AI Auto on All Found Faces");


                var options = new List<ListOption>();
                // Portrait lists the AI option first and makes it the default, while other tools
                // default to pausing on the first photo.
                if (isPortrait(argAction.Identifier)) {
                    options.Add(useAIAutoForAllFoundFaces);
                }

                options.Add(pauseOnFirstPhoto);
                options.Add(pauseOnAllPhotos);

                // Keyed by kSettingBatchAction so that StartEditingTask finds the choice in the
                // task settings.
                var batchActionList = new ListItem(kSettingBatchAction, "Options", options);


                if (isPortrait(argAction.Identifier))
                {
                    batchActionList.Value = useAIAutoForAllFoundFaces;
                }
                else
                {
                    batchActionList.Value = pauseOnFirstPhoto;
                }

                Element[] elements = new Element[] {
                    batchActionList,
                };
                ElementsGroup batchGroup = new ElementsGroup("com.ixdazo", "IXDAZO Batch", elements);

                groups = new List<ElementsGroup>();
                groups.Add(batchGroup);
            }

            return groups;
        }




        public bool UpdateSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues, string argUpdatedKey, object argUpdatedValue)
        {
            return false;
        }

        public ValidationResult ValidateSettings(PluginAction argAction,
                IDictionary<string, object> argSettings)
        {
            return new ValidationResult();
        }


        public ProcessingSettingsVisibility GetProcessingSettingsVisibilityForAction(PluginAction argAction)
        {
            return ProcessingSettingsVisibility.Show;
        }
    }

}
