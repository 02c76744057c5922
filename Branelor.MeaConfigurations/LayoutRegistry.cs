/*
 * Keeps an ordered list of MEA layouts, each paired with the adapter type, electrode type, channel
 * count and usage it was registered with, and answers lookups against that list. Order matters.
 * Every Find method returns the first match in list order, and GetFirstLayout and the fallback of
 * FindLayoutByAdapter both take index 0. InsertLayout puts an entry at the front and so changes
 * these results, while AddLayout appends at the end. The GetLayoutInfos methods filter entries
 * through MaskLayoutUsage and flatten each match into a (MeaID, MeaName, IconFile, array count)
 * tuple.
 */
using Branelor.DeviceTools;
using Branelor.MeaConfigurations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Branelor.MeaConfigurations;

internal class LayoutRegistry
{
    /// <summary>
    /// Each entry pairs a layout with its registration key. Duplicates are not rejected, so when
    /// two entries share a MeaID or an adapter and channel pair, first-match lookups return only
    /// the earlier one.
    /// </summary>
    private readonly List<(MeaLayout config, (DeviceID.EnAdapterType adapterType, string electrodeType, int numberOfChannels, DataSourceMeaConfiguration.EnLayoutUsage usage))> configurations;

    public LayoutRegistry()
    {
        configurations = new List<(MeaLayout config, (DeviceID.EnAdapterType adapterType, string electrodeType, int numberOfChannels, DataSourceMeaConfiguration.EnLayoutUsage usage))>();
    }

    public void AddLayout(MeaLayout config, DeviceID.EnAdapterType adapterType, string electrodeType, int numberOfChannels, DataSourceMeaConfiguration.EnLayoutUsage usage)
    {
        configurations.Add((config, (adapterType, electrodeType, numberOfChannels, usage)));
    }

    /// <summary>
    /// Places the entry at index 0, ahead of all existing ones, so it becomes the result of
    /// GetFirstLayout and the first candidate in every first-match search.
    /// </summary>
    public void InsertLayout((MeaLayout config, (DeviceID.EnAdapterType adapterType, string electrodeType, int numberOfChannels, DataSourceMeaConfiguration.EnLayoutUsage usage)) newConfig)
    {
        configurations.Insert(0, newConfig);
    }

    /// <summary>
    /// Single throws InvalidOperationException when no entry, or more than one entry, has this
    /// MeaID, so the ID must be present exactly once.
    /// </summary>
    public void RemoveLayout(string meaId)
    {
        var item = configurations.Single(x => x.config.MeaID == meaId);
        configurations.Remove(item);
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException when the registry is empty.
    /// </summary>
    public MeaLayout GetFirstLayout()
    {
        return configurations[0].config;
    }

    /// <summary>
    /// Returns the first layout registered with both this adapter type and this channel count. When
    /// none matches it falls back to the first entry rather than null, and it throws on an empty
    /// registry.
    /// </summary>
    public MeaLayout FindLayoutByAdapter(DeviceID.EnAdapterType adapterType, int numberOfChannels)
    {
        foreach (var conf in configurations)
        {
            if (conf.Item2.adapterType != adapterType) continue;
            if (conf.Item2.numberOfChannels != numberOfChannels) continue;

            return conf.config;
        }
        return configurations[0].config;
    }

    /// <summary>
    /// Compares ArrayTypeName with the exact, case-sensitive string below and returns null when no
    /// layout has it.
    /// </summary>
    public MeaLayout FindFirstMultiElectrodeLayout()
    {
        foreach (var conf in configurations)
        {
            if (conf.config.ArrayTypeName == "Multi-ELectrode")
            {
                return conf.config;
            }
        }
        return null;
    }

    /// <summary>
    /// Same first-match scan as FindFirstMultiElectrodeLayout, but for the Multi-Well array type.
    /// </summary>
    public MeaLayout FindFirstMultiWellLayout()
    {
        foreach (var conf in configurations)
        {
            if (conf.config.ArrayTypeName == "Multi-Well")
            {
                return conf.config;
            }
        }
        return null;
    }

    /// <summary>
    /// List.Find returns the default tuple when nothing matches, so an unknown ID yields null
    /// rather than the exception RemoveLayout would throw.
    /// </summary>
    public MeaLayout FindLayoutById(string meaId)
    {
        var item = configurations.Find(x => x.config.MeaID == meaId);
        return item.config;
    }

    /// <summary>
    /// Collects every entry whose usage passes MaskLayoutUsage, in registry order. The tuple's name
    /// slot holds MeaID and its arrayName slot holds MeaName.
    /// </summary>
    public List<(string name, string arrayName, string icon, int nArrays)> GetLayoutInfosForUsage(DataSourceMeaConfiguration.EnLayoutUsage layoutUsage)
    {
        var ret = new List<(string name, string arrayName, string icon, int nArrays)>();
        foreach (var config in configurations)
        {
            if (!MaskLayoutUsage(layoutUsage, config.Item2.usage))
                continue;

            int nArrays;
            // Layouts without multi-well info count as one array.
            if (config.config.MultiWellInfo != null)
            {
                nArrays = config.config.MultiWellInfo.NumberOfArrays;
            }
            else
            {
                nArrays = 1;
            }

            var entry = (config.config.MeaID, config.config.MeaName, config.config.IconFile, nArrays);
            ret.Add(entry);
        }
        return ret;
    }

    /// <summary>
    /// Same output as GetLayoutInfosForUsage, limited to entries whose MeaID starts with the
    /// Multi-ELectrode text.
    /// </summary>
    public List<(string name, string arrayName, string icon, int nArrays)> GetLayoutInfosWithPrefix(DataSourceMeaConfiguration.EnLayoutUsage layoutUsage)
    {
        var ret = new List<(string name, string arrayName, string icon, int nArrays)>();
        foreach (var config in configurations)
        {
            if (!config.config.MeaID.StartsWith("Multi-ELectrode"))
                continue;
            if (!MaskLayoutUsage(layoutUsage, config.Item2.usage))
                continue;
            int nArrays;
            if (config.config.MultiWellInfo != null)
            {
                nArrays = config.config.MultiWellInfo.NumberOfArrays;
            }
            else
            {
                nArrays = 1;
            }

            var entry = (config.config.MeaID, config.config.MeaName, config.config.IconFile, nArrays);
            ret.Add(entry);
        }
        return ret;
    }

    /// <summary>
    /// Same output, limited to entries whose ArrayTypeName is exactly Multi-Well.
    /// </summary>
    public List<(string name, string arrayName, string icon, int nArrays)> GetLayoutInfosOfArrayType(DataSourceMeaConfiguration.EnLayoutUsage layoutUsage)
    {
        var ret = new List<(string name, string arrayName, string icon, int nArrays)>();
        foreach (var config in configurations)
        {
            if (config.config.ArrayTypeName != "Multi-Well")
                continue;
            if (!MaskLayoutUsage(layoutUsage, config.Item2.usage))
                continue;
            int nArrays;
            if (config.config.MultiWellInfo != null)
            {
                nArrays = config.config.MultiWellInfo.NumberOfArrays;
            }
            else
            {
                nArrays = 1;
            }

            var entry = (config.config.MeaID, config.config.MeaName, config.config.IconFile, nArrays);
            ret.Add(entry);
        }
        return ret;
    }

    /// <summary>
    /// Decides whether a layout registered with currentUsage is shown for filterUsage. TestMode
    /// shows everything. Experimental and each Custom variant show their own layouts plus Release
    /// ones. Unknown, Release and any unlisted value show Release layouts only. For example, filter
    /// Custom2 accepts Custom2 and Release but rejects Custom1 and Experimental.
    /// </summary>
    private bool MaskLayoutUsage(DataSourceMeaConfiguration.EnLayoutUsage filterUsage, DataSourceMeaConfiguration.EnLayoutUsage currentUsage)
    {
        switch (filterUsage)
        {
            case DataSourceMeaConfiguration.EnLayoutUsage.Unknown:

                return (currentUsage == DataSourceMeaConfiguration.EnLayoutUsage.Release);

            case DataSourceMeaConfiguration.EnLayoutUsage.Release:

                return (currentUsage == DataSourceMeaConfiguration.EnLayoutUsage.Release);

            case DataSourceMeaConfiguration.EnLayoutUsage.TestMode:

                return true;

            case DataSourceMeaConfiguration.EnLayoutUsage.Experimental:

                return currentUsage == DataSourceMeaConfiguration.EnLayoutUsage.Experimental ||
                        currentUsage == DataSourceMeaConfiguration.EnLayoutUsage.Release;

            case DataSourceMeaConfiguration.EnLayoutUsage.Custom:

                return currentUsage == DataSourceMeaConfiguration.EnLayoutUsage.Custom ||
                        currentUsage == DataSourceMeaConfiguration.EnLayoutUsage.Release;

            case DataSourceMeaConfiguration.EnLayoutUsage.CustomNMI:

                return currentUsage == DataSourceMeaConfiguration.EnLayoutUsage.CustomNMI || 
                        currentUsage == DataSourceMeaConfiguration.EnLayoutUsage.Release;

            case DataSourceMeaConfiguration.EnLayoutUsage.Custom1:

                return (currentUsage == DataSourceMeaConfiguration.EnLayoutUsage.Custom1 ||
                        currentUsage == DataSourceMeaConfiguration.EnLayoutUsage.Release);

            case DataSourceMeaConfiguration.EnLayoutUsage.Custom2:

                return (currentUsage == DataSourceMeaConfiguration.EnLayoutUsage.Custom2 ||
                        currentUsage == DataSourceMeaConfiguration.EnLayoutUsage.Release);

            case DataSourceMeaConfiguration.EnLayoutUsage.Custom3:

                return (currentUsage == DataSourceMeaConfiguration.EnLayoutUsage.Custom3 ||
                        currentUsage == DataSourceMeaConfiguration.EnLayoutUsage.Release);

        }
        // Reached for filter values without a case above, which get the Release-only rule.
        return (currentUsage == DataSourceMeaConfiguration.EnLayoutUsage.Release);
    }



    /// <summary>
    /// With multiWell set, only an entry with a matching channel count whose MeaID is exactly
    /// Multi-Well System is returned. Otherwise the method returns the first matching entry that is
    /// not a custom layout. It returns null when nothing qualifies, and it does not check usage.
    /// </summary>
    public MeaLayout FindLayoutByChannelCount(int numberOfChannels, bool multiWell)
    {
        foreach (var config in configurations)
        {
            if (config.Item2.numberOfChannels != numberOfChannels)
                continue;

            if (multiWell)
            {
                if (config.config.MeaID == "Multi-Well System")
                {
                    return config.config;
                }
            }
            else
            {
                if (config.config.IsCustomLayout)
                    continue;

                return config.config;
            }
        }
        return null;
    }

    /// <summary>
    /// Lists entries with this channel count that pass the usage filter, in registry order, and
    /// marks custom layouts in the arrayName slot.
    /// </summary>
    public List<(string name, string arrayName, string icon, int nArrays)> GetLayoutInfosByChannelCount(int numberOfChannels, DataSourceMeaConfiguration.EnLayoutUsage layoutUsage)
    {
        var ret = new List<(string name, string arrayName, string icon, int nArrays)>();
        foreach (var config in configurations)
        {
            if (config.Item2.numberOfChannels != numberOfChannels)
                continue;

            if (!MaskLayoutUsage(layoutUsage, config.Item2.usage))
                continue;

            int nArrays;
            if (config.config.MultiWellInfo != null)
            {
                nArrays = config.config.MultiWellInfo.NumberOfArrays;
            }
            else
            {
                nArrays = 1;
            }

            var entry = (config.config.MeaID, config.config.MeaName, config.config.IconFile, nArrays);

            if (config.config.IsCustomLayout)
            {
                // Item2 is the MeaName slot, so a custom layout named Grid 60 is listed as Grid 60
                // (Custom). The stored layout keeps its name.
                entry.Item2 = entry.Item2 + " (Custom)";
            }

            ret.Add(entry);
        }
        return ret;
    }
}
