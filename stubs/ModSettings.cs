// Stand-in for the game: a mod's class, its settings and the settings files in the config folder.
using System;
using System.IO;

namespace Verse
{
    public abstract class Mod
    {
        private readonly ModContentPack content;
        private ModSettings modSettings;

        public Mod(ModContentPack content)
        {
            this.content = content;
        }

        public ModContentPack Content => content;

        public T GetSettings<T>() where T : ModSettings, new()
        {
            // The settings object is kept after the first call, so a later call with a different T
            // reaches the cast below and throws InvalidCastException; the game logs an error in
            // that case and returns null.
            if (modSettings == null)
            {
                modSettings = LoadedModManager.ReadModSettings<T>(content.FolderName, GetType().Name);
                modSettings.Mod = this;
            }
            return (T)modSettings;
        }

        public virtual void WriteSettings() => modSettings?.Write();

        public virtual void DoSettingsWindowContents(UnityEngine.Rect inRect) { }

        public virtual string SettingsCategory() => "";
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;

        public virtual void ExposeData() { }

        public void Write() => LoadedModManager.WriteModSettings(Mod.Content.FolderName, Mod.GetType().Name, this);
    }

    public static partial class LoadedModManager
    {
        private const string RootNode = "SettingsBlock";
        private const string SettingsNode = "ModSettings";

        private static string SettingsFilePath(string modIdentifier, string modHandleName) =>
            Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + modIdentifier + "_" + modHandleName + ".xml");

        public static T ReadModSettings<T>(string modIdentifier, string modHandleName) where T : ModSettings, new()
        {
            var path = SettingsFilePath(modIdentifier, modHandleName);
            var settings = new T();
            if (!File.Exists(path)) return settings;
            if (Scribe.mode != LoadSaveMode.Inactive)
            {
                Log.Warning("The settings in " + path + " were not read because the game was saving or loading; fresh settings are used.");
                return settings;
            }

            try
            {
                Scribe.loader.InitLoading(path);
                if (Scribe.EnterNode(SettingsNode))
                {
                    Scribe.loader.ExposeDeep(settings, Scribe.loader.curXmlParent);
                    Scribe.ExitNode();
                }
                Scribe.loader.FinalizeLoading();
                return settings;
            }
            catch (Exception ex)
            {
                Scribe.loader.ForceStop();
                Log.Warning("The settings in " + path + " could not be read (" + ex.Message + "); fresh settings are used.");
                return new T();
            }
        }

        public static void WriteModSettings(string modIdentifier, string modHandleName, ModSettings settings)
        {
            var path = SettingsFilePath(modIdentifier, modHandleName);
            if (Scribe.mode != LoadSaveMode.Inactive)
            {
                Log.Error("The settings were not written to " + path + " because the game was saving or loading.");
                return;
            }

            try
            {
                Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
                Scribe.saver.InitSaving(path, RootNode);
                Scribe.EnterNode(SettingsNode);
                settings.ExposeData();
                Scribe.ExitNode();
                Scribe.saver.FinalizeSaving();
            }
            catch (Exception ex)
            {
                Scribe.saver.ForceStop();
                Log.Error("Writing the settings to " + path + " failed: " + ex);
            }
        }
    }
}
