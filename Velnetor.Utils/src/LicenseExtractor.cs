/*
 * Checks component licenses through the .NET licensing framework. At run time it first reads the
 * key saved in the license context, and otherwise falls back to a local-machine registry value
 * named after the type's assembly. A packet with a serial number must pass its signature check;
 * one without a serial is treated as a trial and checked against its expiration date. An accepted
 * license is saved back into the context; each rejection shows a warning box and returns null.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Velnetor.Utils
{
  public class LicenseExtractor : LicenseProvider
  {
    public override License GetLicense
      (LicenseContext context, Type type, object instance, bool allowExceptions)
    {
      if (context != null)
      {
        LicensePacket license = null;
        // Saved keys are read only in Runtime mode, so at design time the registry path is always
        // used.
        if (context.UsageMode == LicenseUsageMode.Runtime)
        {
          string key = context.GetSavedLicenseKey(type, null);
          license = LicensePacket.Parse(key);
        }

        if (license == null)
        {
          string keyname = type.Assembly.GetName().Name;
          RegistryKey regky = Registry.LocalMachine.OpenSubKey("Software\\Velnetor\\Licenses");
          if (regky != null)
          {
            // A missing registry value gives Parse a null, which yields null and leads to the "no
            // valid license" warning.
            license = LicensePacket.Parse((string) regky.GetValue(keyname));
            regky.Close();
          }
        }
        if (license != null)
        {
          // The serial number decides the kind of check: signed full license when present,
          // date-limited trial when absent.
          if (license.SerialNumber != null)
          {
            if (!license.Verify())
            {
              ShowWarning("The license for {0} does not contain a valid signature.", license.ProductName);
              return null;
            }
          }
          else
          {
            if (license.ExpirationDate < DateTime.Now)
            {
              ShowWarning("The trial license for {0} has expired.", license.ProductName);
              return null;
            }
          }

          // Saving the key in the context lets later GetSavedLicenseKey lookups find it without
          // the registry.
          context.SetSavedLicenseKey(type, license.LicenseKey);
          return license;
        }
        else
        {
          ShowWarning("No valid license was found for {0}.", type.ToString());
        }
      }

      // A null context returns null with no warning shown.
      return null;
    }

    private void ShowWarning(string message, params object[] arguments)
    {
      MessageBox.Show(null, String.Format(message, arguments), "Warning", 
        MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
  }
}
