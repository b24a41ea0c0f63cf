/*
 * Collects this node's resources as protobuf Resource entries for host messages, through one
 * shared instance. GetResources rebuilds dynamic values such as CPU load, memory and user sessions
 * on every call. Static values (version, OS, CPU, memory totals, GPUs, applications,
 * virtualization) are rebuilt only when resources-conf.ini changed or none are loaded yet, and the
 * tag list only when tags-conf.ini changed or no tags are loaded yet. Raw OS, CPU, GPU and
 * application data from NodeInfo is turned into tag names by matching the regexes in
 * resources-conf.ini, and free-form tags come from tags-conf.ini.
 */
using MilaLia.Neutro.Resources.Protobuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MilaLia.Neutro.Agent.Node
{
    sealed class NodeResourceInfo
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        internal uint MaxTaskSlots
        {
            get
            {
                return ((uint)Settings.Default.NUM_TASK_SLOTS);
            }
        }
        /// <summary>
        /// The static list and the tags are cached between GetResources calls; the dynamic list is
        /// cleared and refilled on every call.
        /// </summary>
        private List<Resource> staticResourcesList;
        private List<Resource> dynamicResourcesList;
        private Resource staticTags;

        private ResourceFile resourceFile;
        private TagFile tagFile;

        /// <summary>
        /// Private class to hold the single instance
        /// </summary>
        private class InstanceHolder
        {
            /// <summary>
            /// The runtime runs a type's static initializer once, so every caller of Instance
            /// shares this object and its cached lists.
            /// </summary>
            internal readonly static NodeResourceInfo NodeInfoInstance = new NodeResourceInfo();
        }
        /// <summary>
        /// Actual NodeResourceInfo singleton.
        /// </summary>
        internal static NodeResourceInfo Instance { get { return NodeResourceInfo.InstanceHolder.NodeInfoInstance; } }
        private NodeResourceInfo()
        {
            // Both configuration files are looked for next to the executing assembly; IniFile logs
            // a missing file but still accepts the path.
            string resourcesFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "resources-conf.ini");
            this.resourceFile = new ResourceFile(resourcesFilePath);

            string tagsFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "tags-conf.ini");
            this.tagFile = new TagFile(tagsFilePath);

            this.staticResourcesList = new List<Resource>();
            this.dynamicResourcesList = new List<Resource>();
            // An empty Resource with no name marks the tags as not yet loaded, which is exactly
            // what LoadTags checks.
            this.staticTags = new Resource();
        }

        /// <summary>
        /// Returns a new list whose entries are the cached Resource objects themselves, in the
        /// order static resources, dynamic resources, tags. Each call also refills this instance's
        /// shared lists.
        /// </summary>
        internal List<Resource> GetResources()
        {
            List<Resource> resourceList = new List<Resource>();
            this.LoadTags();
            this.LoadStaticResources();
            this.LoadDynamicResources();
            resourceList.AddRange(this.staticResourcesList);
            resourceList.AddRange(this.dynamicResourcesList);
            resourceList.Add(this.staticTags);
            return resourceList;
        }

        private void LoadTags()
        {
            // IsChanged is evaluated first, so it records the new write time even when the
            // empty-name check alone would have forced a reload.
            if (this.tagFile.IsChanged() || String.IsNullOrWhiteSpace(this.staticTags.Name))
            {
                this.staticTags = this.GetTags();
            }
        }

        private void LoadDynamicResources()
        {
            this.dynamicResourcesList.Clear();    
            this.dynamicResourcesList.Add(GetCPUload());
            this.dynamicResourcesList.Add(GetAvailableRAM());
            this.dynamicResourcesList.Add(GetAvailableSWP());
            this.dynamicResourcesList.AddRange(GetUserSessionResources());
        }

        private void LoadStaticResources()
        {
            // A change in resources-conf.ini rebuilds every static entry because the OS, CPU, GPU
            // and application tags depend on its regexes; a change in tags-conf.ini does not
            // trigger this.
            if (this.resourceFile.IsChanged() || this.staticResourcesList.Count() == 0)
            {
                this.staticResourcesList.Clear();
                this.staticResourcesList.Add(GetAgentVersion());
                this.staticResourcesList.Add(GetOS());
                this.staticResourcesList.Add(GetBitness());
                this.staticResourcesList.Add(GetCPUName());
                this.staticResourcesList.Add(GetCPUcores());
                this.staticResourcesList.Add(GetCPUnum());
                this.staticResourcesList.Add(GetTotalRAM());
                this.staticResourcesList.Add(GetTotalSWP());
                this.staticResourcesList.AddRange(GetVideoController());
                this.staticResourcesList.Add(GetApplications());
                this.staticResourcesList.AddRange(GetVirtualizationInfo());
            }
        }

        /// <summary>
        /// All overloads end in the string/params version, and an enum value becomes its name, so
        /// ResourceName.ncores gives the name "ncores".
        /// </summary>
        internal static Resource BuildResource(ResourceName res, ResourceType type, ResourceMode mode, bool dynamic, List<string> values)
        {
            return BuildResource(res.ToString(), type, mode, dynamic, values);
        }

        private static Resource BuildResource(string name, ResourceType type, ResourceMode mode, bool dynamic, List<string> values)
        {
            return BuildResource(name, type, mode, dynamic, values.ToArray());
        }

        private static Resource BuildResource(ResourceName res, ResourceType type, ResourceMode mode, bool dynamic, params string[] values)
        {
            return BuildResource(res.ToString(), type, mode, dynamic, values);
        }

        private static Resource BuildResource(string name, ResourceType type, ResourceMode mode, bool dynamic, params string[] values)
        {
            Resource resource = new Resource();
            resource.Name = name;
            resource.Type = type;
            resource.Mode = mode;
            resource.Dynamic = dynamic;
            resource.Values.AddRange(values);
            return resource;
        }

        private Resource GetApplications()
        {
            List<string> resList = new List<string>();
            // Only the tag names whose APPLICATIONS regexes match an installed application are
            // reported, not the raw application names.
            resList.AddRange(resourceFile.GetResourceTags("APPLICATIONS", NodeInfo.GetApplications()));
            return BuildResource(ResourceName.apps, ResourceType.STRING, ResourceMode.NA, false, resList);
        }

        private Resource GetCPUName()
        {
            List<string> resList = new List<string>();
            // As with applications, the CPU name is reported only through the tags from the CPU
            // section that match it.
            resList.AddRange(resourceFile.GetResourceTags("CPU", NodeInfo.GetCPUName()));
            return BuildResource(ResourceName.arch, ResourceType.STRING, ResourceMode.NA, false, resList);
        }

        private Resource GetCPUclock()
        {
            return BuildResource("CPU_CLOCK", ResourceType.INT, ResourceMode.NA, false, NodeInfo.GetCPUclock());
        }

        private Resource GetCPUcores()
        {
            return BuildResource(ResourceName.ncores, ResourceType.INT, ResourceMode.NA, false, NodeInfo.GetCPUcores());
        }

        private Resource GetCPUnum()
        {
            return BuildResource(ResourceName.ncpus, ResourceType.INT, ResourceMode.NA, false, NodeInfo.GetCPUnum());
        }

        private Resource GetCPUload()
        {
            return BuildResource(ResourceName.cpu_load, ResourceType.INT, ResourceMode.INC, true, NodeInfo.GetCPUload());
        }

        private Resource GetTotalRAM()
        {
            return BuildResource(ResourceName.mem_total, ResourceType.INT, ResourceMode.NA, false, NodeInfo.GetTotalRAM());
        }

        private Resource GetAvailableRAM()
        {
            return BuildResource(ResourceName.mem_avail, ResourceType.INT, ResourceMode.DEC, true, NodeInfo.GetAvailableRAM());
        }

        private Resource GetTotalSWP()
        {
            return BuildResource(ResourceName.swp_total, ResourceType.INT, ResourceMode.NA, false, NodeInfo.GetTotalSWP());
        }

        private Resource GetAvailableSWP()
        {
            return BuildResource(ResourceName.swp_avail, ResourceType.INT, ResourceMode.NA, false, NodeInfo.GetAvailableSWP());
        }

        private Resource GetPageFile()
        {
            return BuildResource("PAGING_FILE", ResourceType.INT, ResourceMode.INC, true, NodeInfo.GetPageFile());
        }

        private ICollection<Resource> GetUserSessionResources()
        {
            ICollection<Resource> resources = new List<Resource>();

            List<WinSession> winLogonSrvInfoList = NodeInfo.GetWinSessions();
            // The user count is the number of sessions returned, so with no sessions this is "0"
            // and the sessions resource has no values.
            resources.Add(BuildResource(ResourceName.logged_users, ResourceType.INT, ResourceMode.NA, false, winLogonSrvInfoList.Count.ToString()));
            resources.Add(BuildResource(ResourceName.sessions,
                ResourceType.STRING, ResourceMode.NA, true,
                winLogonSrvInfoList.ConvertAll<string>((WinSession session) => { return session.ToString(); })));

            return resources;
        }

        private List<Resource> GetVirtualizationInfo()
        {
            List<Resource> vmResources = new List<Resource>();
            // The code reads two entries: the VM flag first and the hypervisor name second.
            string[] vmInfo = NodeInfo.GetVirtualizationInfo();
            vmResources.Add(BuildResource(ResourceName.is_vm, ResourceType.BOOL, ResourceMode.NA, false, vmInfo[0]));
            // A blank hypervisor name leaves out the hypervisor resource entirely.
            if (!String.IsNullOrWhiteSpace(vmInfo[1]))
            {
                vmResources.Add(BuildResource(ResourceName.hypervisor, ResourceType.STRING, ResourceMode.NA, false, vmInfo[1]));
            }
            return vmResources;
        }

        private Resource GetBitness()
        {
            return BuildResource(ResourceName.cpu_bit, ResourceType.STRING, ResourceMode.NA, false, NodeInfo.GetBitness());
        }

        private Resource GetOS()
        {
            List<string> resList = new List<string>();
            // The OS string is reported only through the tags from the OS section that match it.
            resList.AddRange(resourceFile.GetResourceTags("OS", NodeInfo.GetOS()));
            return BuildResource(ResourceName.os, ResourceType.STRING, ResourceMode.NA, false, resList);
        }

        private Resource GetAgentVersion()
        {
            // Reports the version of the running agent assembly as major.minor.build.revision.
            return BuildResource(ResourceName.agent_ver, ResourceType.STRING, ResourceMode.NA, false, Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }

        private List<Resource> GetVideoController()
        {
            List<Resource> resList = new List<Resource>();
            Dictionary<string, VideoControllerInfo> gpuMap = new Dictionary<string, VideoControllerInfo>();
            List<string> resFound;
            Resource resMem;
            // Each controller's caption is matched in its own call, so the same GPU tag can be
            // found for several controllers and is counted once per controller.
            foreach (NodeInfo.VideoControllerElement vce in NodeInfo.GetVideoController())
            { 
                resFound = resourceFile.GetResourceTags("GPU", vce.GetCaption());
                if (resFound.Any())
                {
                    foreach (string resTag in resFound)
                    {
                        if (!gpuMap.ContainsKey(resTag))
                        {
                            // The first controller for a tag creates a "<tag>.mem" resource
                            // holding its memory value; later controllers increment the count and
                            // append their memory value to the same resource.
                            resMem = BuildResource(resTag + ".mem", ResourceType.STRING, ResourceMode.NA, false, vce.GetMem().ToString());
                            gpuMap.Add(resTag, new VideoControllerInfo(1, resMem));
                        }
                        else
                        {
                            gpuMap[resTag].incrementCounter();
                            (gpuMap[resTag].getResourceMem()).Values.Add(vce.GetMem().ToString());
                        }
                    }
                }
            }

            List<string> resNames = new List<string>();
            foreach (KeyValuePair<string, VideoControllerInfo> keyValue in gpuMap)
            {
                resNames.Add(keyValue.Key);
                resList.Add(keyValue.Value.getResourceMem());
                // Example: two controllers both matching tag nv, with memory values 4 and 2, give
                // nv.mem with values 4 and 2, nvnum with value 2, and nv among the gpu values. A
                // single match adds no count entry.
                if (keyValue.Value.getCounter() > 1)
                {
                    resList.Add(BuildResource(keyValue.Key + "num", ResourceType.INT, ResourceMode.NA, false, keyValue.Value.getCounter().ToString()));
                }
            }

            // This entry is added even when no controller matched, in which case it has no values.
            resList.Add(BuildResource(ResourceName.gpu, ResourceType.STRING, ResourceMode.NA, false, resNames));
            return resList;
        }

        private Resource GetTags()
        {
            return BuildResource(ResourceName.tags, ResourceType.STRING, ResourceMode.NA, false, tagFile.GetTags());
        }

        /// <summary>
        /// Per-tag accumulator for GetVideoController: how many controllers matched the tag, and
        /// the .mem resource their memory values go into.
        /// </summary>
        private class VideoControllerInfo
        {
            int counter;
            Resource resourceMem;

            internal VideoControllerInfo(int counter, Resource resourceMem)
            {
                this.counter = counter;
                this.resourceMem = resourceMem;
            }

            internal int getCounter()
            {
                return counter;
            }

            internal void incrementCounter()
            {
                this.counter++;
            }

            internal Resource getResourceMem()
            {
                return resourceMem;
            }
        }
    }
}
