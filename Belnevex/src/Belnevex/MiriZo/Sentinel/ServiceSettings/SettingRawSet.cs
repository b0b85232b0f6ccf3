namespace Belnevex.MiriZo.Sentinel.ServiceSettings
{
   /// <summary>
   /// Values exactly as written to or read from the XML file. Credential fields hold encrypted
   /// text, not plain values.
   /// </summary>
   public class SettingRawSet
   {
      public string RawPortalUsername { get; set; }
      public string RawPortalPassword { get; set; }
      public string RawProxyUrl { get; set; }
      public string RawProxyUsername { get; set; }
      public string RawProxyPassword { get; set; }
      /// <summary>
      /// The two flags default to false when the file or the element is missing.
      /// </summary>
      public bool UseWebProxy { get; set; }
      public bool ProxyAuthenticationRequired { get; set; }
   }
}
