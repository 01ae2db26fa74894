/*
 * Holds one device's runtime configuration, loads it lazily and keeps a copy on disk as XML. The
 * RuntimeConfig getter loads once from LPortTrfBridge and falls back to the cached file. The
 * setter classifies the new configuration with LPortDeviceConfigComparer and raises ConfigChanged.
 * It then either replaces the config and notifies core, or applies only the new property values,
 * and in both cases rewrites the cache. configLocker guards config, the load flag and
 * propertyValuesOverride.
 */
using TorteBex.Library;
using System.IO;
using System;
using System.Linq;
using Dormevan.LPort.Protocol;
using Dormevan.LPort.Trf;
using System.Collections.Generic;

namespace Dormevan.LPort.OpcServer
{
  internal class LPortDeviceConfigManager
  {
    private readonly LPortDataSource core;
    public readonly Guid Id;
    private object configLocker = new object();
    public event TorteBex.Library.Executter<LPortConfigCompareResult> ConfigChanged;
    /// <summary>
    /// Set before loading, so a load that yields null is not retried on later reads.
    /// </summary>
    private bool isConfigLoadedFromDisk = false;
    private IRuntimeConfig config;
    private const string ConfigDirName = "DeviceConfigCache";
    /// <summary>
    /// When non-null, FindPropertyValue answers from this snapshot instead of config. It is set
    /// when new values cannot be pushed into the current config and cleared when config is
    /// replaced.
    /// </summary>
    private Dictionary<IItem, string> propertyValuesOverride;

    internal readonly RuntimeStorage RuntimeStorage;
    internal readonly DiskStorage PersistStorage;
    public LPortDeviceConfigManager(LPortDataSource core, Guid deviceId)
    {
      this.core = core;
      this.Id = deviceId;
      // The doubled braces are escapes, so the folder name is a literal {0}, an underscore and the
      // device id. This folder is separate from ConfigCacheFilePath.
      this.PersistStorage = new DiskStorage(ApplicationHlp.MapPath(Path.Combine(ConfigDirName, Path.Combine("Storage", string.Format("{{0}}_{0}", deviceId)))));
      TraceHlp2.AddMessage("== {0}", ApplicationHlp.MapPath(Path.Combine(ConfigDirName, Path.Combine("Storage", string.Format("{{0}}_{0}", deviceId)))));
      this.RuntimeStorage = new RuntimeStorage();
    }

    public IRuntimeConfig RuntimeConfig
    {
      get
      {
        lock (configLocker)
        {
          if (!isConfigLoadedFromDisk)
          {
            isConfigLoadedFromDisk = true;
            config = LoadRuntimeConfig();
          }
          return config;
        }
      }
      set
      {
        IRuntimeConfig newConfig = value;
        // Monitor locks are re-entrant, so reading this.RuntimeConfig inside the lock, which may
        // trigger the lazy load, does not deadlock.
        lock (configLocker)
        {
          var compareResult = LPortDeviceConfigComparer.Compare(this.RuntimeConfig, propertyValuesOverride, newConfig);
          if (IsConfigChanged(compareResult))
          {
            // No event is raised when there was no previous config. ConfigChanged handlers run
            // under the lock, before config is updated.
            if (config != null)
              OnConfigChanged(compareResult);
            // A null config always compares as ItemsChanged, so config is non-null in the else
            // branch.
            if (IsConfigInvalidationNeeded(compareResult))
            {
              config = newConfig;
              propertyValuesOverride = null;
              core.OnDeviceConfigChanged(this.Id);
            }
            else
            {
              // If the current config cannot take the new values itself, they are kept as an
              // override and the old config object stays in place.
              if (!config.TryUpdatePropertyValues(newConfig))
                propertyValuesOverride = LPortDeviceConfigComparer.ExtractPropertyValues(newConfig);
            }
            // The cache is rewritten for both kinds of change and is built from newConfig, not
            // from a retained old config.
            SaveConfigToDisk(GetSerializableConfig(newConfig));
          }
        }
      }
    }

    /// <summary>
    /// A runtime config that is not a Config is rebuilt as one. GenerateItem starts from null, so
    /// its result is a bare root whose children become the top-level Items.
    /// </summary>
    public static Config GetSerializableConfig(IRuntimeConfig runtimeConfig)
    {
      if (runtimeConfig is Config)
        return (Config)runtimeConfig;
      Item rootItem = GenerateItem(runtimeConfig, null);
      return new Config { Items = rootItem.Children };
    }

    /// <summary>
    /// Copies the descriptive fields and, for property items only, the current value, then recurses
    /// through GetItemChildren. A null runtimeItem leaves the fields at their defaults.
    /// </summary>
    private static Item GenerateItem(IRuntimeConfig runtimeConfig, IItem runtimeItem)
    {
      Item item = new Item();
      if (runtimeItem != null)
      {
        item.Name = runtimeItem.Name;
        item.Id = runtimeItem.Id;
        item.Kind = runtimeItem.Kind;
        item.IsWritable = runtimeItem.IsWritable;
        item.MeasuringUnit = runtimeItem.MeasuringUnit;
        item.Description = runtimeItem.Description;
        item.EnumStates = runtimeItem.EnumStates;
        item.OpcPropertyId = runtimeItem.OpcPropertyId;
        item.Operations = runtimeItem.Operations;
        item.ValueType = runtimeItem.ValueType;
        item.Value = runtimeItem.Kind == ItemKind.Property ? runtimeConfig.FindPropertyValue(runtimeItem) : null;
      }
      item.Children = runtimeConfig.GetItemChildren(runtimeItem).Select(child => GenerateItem(runtimeConfig, child)).ToArray();
      return item;
    }

    private void OnConfigChanged(LPortConfigCompareResult compareResult)
    {
      if (ConfigChanged != null)
        ConfigChanged(compareResult);
    }

    /// <summary>
    /// Goes through the RuntimeConfig getter, so the first call may trigger the load; with no
    /// config, an empty array is returned.
    /// </summary>
    internal IItem[] GetItemChildren(IItem item)
    {
      IRuntimeConfig runtimeConfig = this.RuntimeConfig;
      if (runtimeConfig != null)
        return runtimeConfig.GetItemChildren(item);
      else return Array<IItem>.Empty;
    }

    internal IItem FindItemByName(IItem parentItem, string childName)
    {
      IRuntimeConfig runtimeConfig = this.RuntimeConfig;
      if (runtimeConfig != null)
        return runtimeConfig.FindChildByName(parentItem, childName);
      else return null;
    }

    private static bool IsConfigChanged(LPortConfigCompareResult compareResult)
    {
      return compareResult != LPortConfigCompareResult.NotChanged;
    }

    private static bool IsConfigInvalidationNeeded(LPortConfigCompareResult compareResult)
    {
      return compareResult == LPortConfigCompareResult.ItemsChanged;
    }

    /// <summary>
    /// Once the override is set it takes precedence, and config values are not read until a
    /// structural change clears it.
    /// </summary>
    public string FindPropertyValue(IItem property)
    {
      lock (configLocker)
      {
        if (this.propertyValuesOverride != null)
          return propertyValuesOverride.FindObject(property);

        IRuntimeConfig runtimeConfig = this.RuntimeConfig;
        if (runtimeConfig != null)
          return runtimeConfig.FindPropertyValue(property);
        else return null;
      }
    }

    public bool IsItemValid(IItem item)
    {
      lock (configLocker)
      {
        IRuntimeConfig runtimeConfig = this.RuntimeConfig;
        if (runtimeConfig != null)
          return runtimeConfig.IsItemValid(item);
        else return false;
      }
    }

    /// <summary>
    /// Failures are traced and swallowed, so the in-memory config stays updated even when the cache
    /// write fails.
    /// </summary>
    private void SaveConfigToDisk(Config config)
    {
      try
      {
        string configCacheFilePath = this.ConfigCacheFilePath;
        string configCacheDirectoryPath = Path.GetDirectoryName(configCacheFilePath);
        if (!Directory.Exists(configCacheDirectoryPath))
          Directory.CreateDirectory(configCacheDirectoryPath);
        ClearConfigOnDisk();
        XmlSerialization2.Save(config, FileStreamInfo.WithFilename(configCacheFilePath).WithFormating());
      }
      catch (Exception exc)
      {
        TraceHlp2.WriteException(exc);
      }
    }

    /// <summary>
    /// Returns null when the file is absent or cannot be read or deserialized.
    /// </summary>
    private Config LoadConfigFromDisk()
    {
      try
      {
        string configCacheFilePath = ConfigCacheFilePath;
        if (File.Exists(configCacheFilePath))
        {
          Config config = XmlSerialization2.Load<Config>(configCacheFilePath);
          TraceHlp2.AddMessage("{0} {1} LoadConfigFromDisk => {2}", Id, configCacheFilePath, config);
          return config;
        }
      }
      catch (Exception exc)
      {
        TraceHlp2.WriteException(exc);
      }
      return null;
    }

    private void ClearConfigOnDisk()
    {
      try
      {
        string configCacheFilePath = ConfigCacheFilePath;
        if (File.Exists(configCacheFilePath))
        {
          string backupConfigFilePath = configCacheFilePath + ".old";
          // The older backup is deleted first because File.Move fails when the destination file
          // exists.
          if (File.Exists(backupConfigFilePath))
            File.Delete(backupConfigFilePath);
          File.Move(configCacheFilePath, backupConfigFilePath);
        }
      }
      catch (Exception exc)
      {
        TraceHlp2.WriteException(exc);
      }
    }

    /// <summary>
    /// Uses the configuration from LPortTrfBridge and reads the disk cache only when that is null.
    /// Returns null when neither is available or an exception is thrown.
    /// </summary>
    private IRuntimeConfig LoadRuntimeConfig()
    {
      try
      {
        IRuntimeConfig config = GetRuntimeConfig();
        if (config != null)
          return config;

        Config addressSpaceConfig = LoadConfigFromDisk();
        if (addressSpaceConfig != null)
          return new RuntimeConfig(addressSpaceConfig);
      }
      catch (Exception exc)
      {
        TraceHlp2.WriteException(exc);
      }
      return null;
    }

    internal IRuntimeConfig GetRuntimeConfig()
    {
      IRuntimeConfig result = LPortTrfBridge.GetRuntimeConfig(RuntimeStorage, PersistStorage, core.TrfBlockTemplates);
      TraceHlp2.AddMessage("{0} GetRuntimeConfig => {1}", Id, result);
      return result;
    }

    private string ConfigCacheFilePath
    {
      get { return ApplicationHlp.MapPath(Path.Combine(ConfigDirName, Id.ToString())); }
    }
  }
}
