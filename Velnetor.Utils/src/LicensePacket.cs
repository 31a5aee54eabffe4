/*
 * Holds license fields and uses a base64-encoded XML form of itself as the license key.
 * EncodeLicense and Parse are inverses: one serializes the public read/write properties with
 * XmlSerializer and base64-encodes the bytes, the other decodes and deserializes them. SignData
 * and Verify compute an RSA signature with MD5 hashing over the assembly name, serial number and
 * expiration date joined as one string; SignData takes a base64 key passed in, Verify uses the
 * embedded public key. Product, customer, company and purchase date are not covered by the
 * signature.
 */
using System;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Velnetor.Utils
{
  public class LicensePacket : License
  {
    //
    // Public key used to verify data signature.
    //
    private string publicKey = "PFJTQUtleVZhbHVlPjxNb2R1bHVzPjhnemJKY2VWbS9NVldhMk0vUkNTUFAyb3dveXRjV0tBNUNoYlNVMklRNnhLZ3MySEpHOTVXTnFwdld4dExxODBHYUxXNkEvVy8vMlFZTkdtUEhoNFplTElwZ2F2Mm93d3pxd09Nd0lIcjhEd1E1MS8zaDN1Szl2dTZlN0xVRytST2svcm9CRElrK3NIbklyYWNjUm5jaXRtK1hQUWdpL0ZMNzE1ekhwMGZJVT08L01vZHVsdXM+PEV4cG9uZW50PkFRQUI8L0V4cG9uZW50PjwvUlNBS2V5VmFsdWU+";

    private string product = null;
    private string assembly = null;
    private string customer = null;
    private string company = null;
    private string serial = null;
    private string signature = null;
    /// <summary>
    /// DateTime.MinValue marks an unset date; as a trial expiry it is always in the past.
    /// </summary>
    private DateTime purchase = DateTime.MinValue;
    private DateTime expire = DateTime.MinValue;

    /// <summary>
    /// XmlSerializer needs this parameterless constructor to rebuild packets in Parse.
    /// </summary>
    public LicensePacket() {}

    /// <summary>
    /// Returns null for null text or for any failure, such as invalid base64 or XML that does not
    /// match this type.
    /// </summary>
    public static LicensePacket Parse(string text)
    {
      if (text != null)
      {
        try
        {
          XmlSerializer serial = new XmlSerializer(typeof(LicensePacket));
          MemoryStream stream = new MemoryStream(Convert.FromBase64String(text));
          LicensePacket license = (LicensePacket) serial.Deserialize(stream);

          stream.Close();
          return license;
        }
        catch (Exception) {}
      }
      return null;
    }

    /// <summary>
    /// Returns false when no signature is set, so unsigned packets never verify.
    /// </summary>
    public bool Verify()
    {
      if (signature != null)
      {
        CspParameters cspParams = new CspParameters();
        // Keys go to the machine key store rather than the current user's profile.
        cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
      
        RSACryptoServiceProvider provider = new RSACryptoServiceProvider(cspParams);
        byte[] fromBase64 = Convert.FromBase64String(publicKey);
        provider.FromXmlString(Encoding.ASCII.GetString(fromBase64));

        // Must match the string built in SignData exactly; expire.ToString() follows the current
        // culture, so signing and checking need the same date format.
        string text = assembly + serial + expire.ToString();
        byte[] data = Encoding.ASCII.GetBytes(text);
        byte[] signed = Convert.FromBase64String(signature);

        return provider.VerifyData(data, new MD5CryptoServiceProvider(), signed);
      }
      return false;
    }

    public void SignData(string key)
    {
      CspParameters cspParams = new CspParameters();
      cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
      
      RSACryptoServiceProvider provider = new RSACryptoServiceProvider(cspParams);
      byte[] fromBase64 = Convert.FromBase64String(key);
      provider.FromXmlString(Encoding.ASCII.GetString(fromBase64));

      // With assembly "A" and serial "1", the signed text is "A1" followed by the expiry's
      // ToString() output.
      string text = assembly + serial + expire.ToString();
      byte[] signed = provider.SignData(Encoding.ASCII.GetBytes(text), new MD5CryptoServiceProvider());
      // The signature is kept as base64 so it serializes with the other properties through
      // DataSignature.
      signature = Convert.ToBase64String(signed);
    }

    public override void Dispose() {}
    
    /// <summary>
    /// Re-serializes the packet on every read, so changes to properties show up in the key.
    /// </summary>
    public override string LicenseKey
    {
      get 
      {
        return EncodeLicense();
      }
    }

    public string ProductName
    {
      get 
      {
        return product;
      }
      set
      {
        product = value;
      }
    }

    public string AssemblyName
    {
      get 
      {
        return assembly;
      }
      set
      {
        assembly = value;
      }
    }

    public string CustomerName
    {
      get 
      {
        return customer;
      }
      set
      {
        customer = value;
      }
    }

    public string CompanyName
    {
      get 
      {
        return company;
      }
      set
      {
        company = value;
      }
    }

    public string SerialNumber
    {
      get 
      {
        return serial;
      }
      set
      {
        serial = value;
      }
    }

    public string DataSignature
    {
      get 
      {
        return signature;
      }
      set
      {
        signature = value;
      }
    }

    public DateTime PurchaseDate
    {
      get 
      {
        return purchase;
      }
      set
      {
        purchase = value;
      }
    }

    public DateTime ExpirationDate
    {
      get 
      {
        return expire;
      }
      set
      {
        expire = value;
      }
    }

    /// <summary>
    /// LicenseKey has no setter, so XmlSerializer leaves it out, but DataSignature is included and
    /// travels with the key.
    /// </summary>
    private string EncodeLicense()
    {
      XmlSerializer serial = new XmlSerializer(typeof(LicensePacket));
      MemoryStream stream = new MemoryStream();
      
      serial.Serialize(stream, this);
      string text = Convert.ToBase64String(stream.ToArray());
      stream.Close();
      return text;
    }
  }
}
