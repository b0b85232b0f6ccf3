using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Belnevex.MiriZo.Sentinel.ServiceSettings
{
   /// <summary>
   /// Reads and writes the settings XML in a "Parameters" subfolder under the home directory.
   /// Failures never throw. They are reported as text messages in the returned list.
   /// </summary>
   public class SettingsMaster
   {
      private const string ParamNamePortalUsername = "PortalUsername";
      private const string ParamNamePortalPassword = "PortalPassword";
      private const string ParamNameProxyUrl = "ProxyUrl";
      private const string ParamNameProxyUsername = "ProxyUsername";
      private const string ParamNameProxyPassword = "ProxyPassword";
      private const string ParamNameUseWebProxy = "UseWebProxy";
      private const string ParamNameProxyAuthenticationRequired = "ProxyAuthenticationRequired";
      private const string LogMessageParamsFolderCreated = "Parameters file folder has been created";
      private const string LogMessageParamsFileFound = "Parameters file found";
      private const string LogMessageParamsFileCannotBeRead = "Parameters file exists but cannot be accessed";
      private const string LogMessageParamsLoaded = "Parameters have been loaded";
      private const string LogMessageParamsFileAbsent = "Parameters file does not exist. Use Belnevex GUI interface to configure the service parameters";
      private const string LogMessageParamsSaved = "Parameters have been saved";
      private const string SubfolderName = "Parameters";
      /// <summary>
      /// The leading backslash is the separator between the folder path and the file name.
      /// </summary>
      private const string ParametersFilename = @"\BelnevexServiceParams.xml";
      private readonly string _fullPathToFolder;
      private readonly string _fullPathToFile;

      public SettingsMaster(string homeDir)
      {
         // Plain concatenation with no separator added, so homeDir must end with one. For example,
         // "C:\Svc\" gives "C:\Svc\Parameters".
         _fullPathToFolder = homeDir + SubfolderName;
         _fullPathToFile = _fullPathToFolder + ParametersFilename;
      }

      /// <summary>
      /// Always returns a settings object and never null. Fields not read from the file keep their
      /// defaults.
      /// </summary>
      public SettingRawSet GetParameters(out List<string> logMessages)
      {
         var settingRawSet = new SettingRawSet();
         logMessages = new List<string>();
         try
         {
            // A missing folder means there is no file yet. The folder is created here so a later
            // save can write into it.
            if (!Directory.Exists(_fullPathToFolder))
            {
               Directory.CreateDirectory(_fullPathToFolder);
               logMessages.Add(LogMessageParamsFolderCreated);
               logMessages.Add(LogMessageParamsFileAbsent);
               return settingRawSet;
            }

            if (!File.Exists(_fullPathToFile))
            {
               logMessages.Add(LogMessageParamsFileAbsent);
               return settingRawSet;
            }

            logMessages.Add(LogMessageParamsFileFound);

            // Expects a root element whose "settings" child holds one element per setting. A
            // malformed file throws, and the catch below handles it.
            XElement xmlConfiguration = XElement.Load(_fullPathToFile);
            XElement settingsElement = xmlConfiguration.Element("settings");
            // If the "settings" element is missing, the method returns defaults without logging a
            // message or the "loaded" line.
            if(settingsElement == null)return settingRawSet;
            XElement aSetting = settingsElement.Element(ParamNamePortalUsername);
            if (aSetting != null)
            {
               settingRawSet.RawPortalUsername = aSetting.Value;
            }
            else
            {
               logMessages.Add("Parameter missing : PortalUsername");
            }
            aSetting = settingsElement.Element(ParamNamePortalPassword);
            if (aSetting != null)
            {
               settingRawSet.RawPortalPassword = aSetting.Value;
            }
            else
            {
               logMessages.Add("Parameter missing : PortalPassword");
            }
            aSetting = settingsElement.Element(ParamNameProxyUrl);
            if (aSetting != null)
            {
               settingRawSet.RawProxyUrl = aSetting.Value;
            }
            else
            {
               logMessages.Add("Parameter missing : ProxyUrl");
            }
            aSetting = settingsElement.Element(ParamNameProxyUsername);
            if (aSetting != null)
            {
               settingRawSet.RawProxyUsername = aSetting.Value;
            }
            else
            {
               logMessages.Add("Parameter missing : ProxyUsername");
            }
            aSetting = settingsElement.Element(ParamNameProxyPassword);
            if (aSetting != null)
            {
               settingRawSet.RawProxyPassword = aSetting.Value;
            }
            else
            {
               logMessages.Add("Parameter missing : ProxyPassword");
            }
            aSetting = settingsElement.Element(ParamNameUseWebProxy);
            if (aSetting != null)
            {
               // Only the text "true", compared without regard to case, gives true. Any other
               // text, including "1", gives false.
               settingRawSet.UseWebProxy = aSetting.Value.ToLower().Equals("true");
            }
            else
            {
               logMessages.Add("Parameter missing : UseWebProxy");
            }

            aSetting = settingsElement.Element(ParamNameProxyAuthenticationRequired);
            if (aSetting != null)
            {
               settingRawSet.ProxyAuthenticationRequired = aSetting.Value.ToLower().Equals("true");
            }
            else
            {
               logMessages.Add("Parameter missing : ProxyAuthenticationRequired");
            }
            logMessages.Add(LogMessageParamsLoaded);
         }
         catch (Exception ex)
         {
            // After an error, fields read before the failure are kept. The rest stay at their
            // defaults.
            logMessages.Add(string.Concat("Obtaining parameters: ", LogMessageParamsFileCannotBeRead,
               " (", _fullPathToFile, "): ", ex.Message));
         }
         return settingRawSet;
      }

      /// <summary>
      /// Rewrites the whole file each time. Every setting is written, even if it was never loaded.
      /// </summary>
      public List<string> SaveParameters(SettingRawSet parameters)
      {
         var logMessages = new List<string>();
         try
         {
            if (!Directory.Exists(_fullPathToFolder))
            {
               Directory.CreateDirectory(_fullPathToFolder);
               logMessages.Add(LogMessageParamsFolderCreated);
            }

            // A null value produces an empty element, which reads back as empty text and so as
            // null or empty on the provider. Booleans are written as "true" or "false", which
            // matches the reader.
            XElement saveXml =
               new XElement("configuration",
                            new XElement("settings",
                                         new XElement(ParamNamePortalUsername, parameters.RawPortalUsername),
                                         new XElement(ParamNamePortalPassword, parameters.RawPortalPassword),
                                         new XElement(ParamNameProxyUrl, parameters.RawProxyUrl),
                                         new XElement(ParamNameProxyUsername, parameters.RawProxyUsername),
                                         new XElement(ParamNameProxyPassword, parameters.RawProxyPassword),
                                         new XElement(ParamNameUseWebProxy, parameters.UseWebProxy),
                                         new XElement(ParamNameProxyAuthenticationRequired, parameters.ProxyAuthenticationRequired)
                                         ));
            saveXml.Save(_fullPathToFile);
            logMessages.Add(LogMessageParamsSaved);
         }
         catch (Exception ex)
         {
            // The reused message text says the file "cannot be read", even though this is a write
            // failure.
            logMessages.Add(string.Concat("Saving parameters: ", LogMessageParamsFileCannotBeRead,
               " (", _fullPathToFile, "): ", ex.Message));
         }
         return logMessages;
      }
   }
}
