/*
 * Checks for and reports Guardant dongle licenses through the grdlic library. DongleExists parses
 * command-line codes and calls HaveGoodKey. HaveGoodKey looks up a feature number among the
 * licenses from LoadLicenses, logs in to that feature with the vendor codes, checks it and logs
 * out. The library returns license details as JSON, which are read through the JSON-to-XML reader,
 * so every lookup walks XElements. ListKeys prints argument lines in the form DongleExists reads;
 * the Print methods, ApiVersion and Blink report details or act on the dongle.
 */
using System;
using System.Text;
using System.Xml.Linq;
using System.Collections.Generic;
using grdlic;
using System.Runtime.Serialization.Json;
using System.Xml;

namespace Dormevan.LPort.OpcServer.Dongles
{
    public static class Guardant
    {
        /// <summary>
        /// Expects "Guardant" followed by three hexadecimal codes: dongle ID, public code and
        /// private read code; further arguments are ignored. For example, Guardant 1A 2B 3C yields
        /// 26, 43 and 60.
        /// </summary>
        public static bool DongleExists(string[] args)
        {
            if (args.Length >= 4 && args[0] == "Guardant")
            {
                try
                {
                    var codes = new uint[3];
                    for (int i = 0; i < 3; i++)
                        codes[i] = Convert.ToUInt32(args[i + 1], 16);
                    return Guardant.HaveGoodKey(codes[0], codes[1], codes[2]);
                }
                catch (Exception)
                {
                    // A bad hex string, a value that overflows uint, or any error from the license
                    // lookup or dongle calls reports no dongle instead of throwing.
                    return false;
                }
            }
            return false;
        }

        public static IEnumerable<XElement> LoadLicenses()
        {
            string licenses;
            // If the library call does not return GrdlicOk, callers see an empty license list.
            if(GrdlicApi.GrdGetLicenseInfo("{\"dongleModel\": 0xffff, \"remoteMode\": 1}", null, out licenses) != Status.GrdlicOk)
                return new List<XElement>();
            var quotas = new XmlDictionaryReaderQuotas();
            // Uses default reader quotas. The root's child elements named licenses are returned,
            // and callers read each one as a single license record.
            return XElement.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(licenses), quotas)).Elements("licenses");
        }

        /// <summary>
        /// Stops at the first license that yields a nonzero feature number; zero means no matching
        /// license was found.
        /// </summary>
        static void GetLicensesInfo(uint dongleId, uint publicCode, out uint firstFeatureNumber)
        {
            firstFeatureNumber = 0;
            foreach (var license in LoadLicenses())
            {
                uint featureNumber;
                GetLicenseInfo(license, dongleId, publicCode, out featureNumber);
                if (featureNumber != 0)
                {
                    firstFeatureNumber = featureNumber;
                    break;
                }
            }
        }

        /// <summary>
        /// A license leaves the result at 0 when it is marked broken, belongs to another dongle ID
        /// or public code, or has no license info. Otherwise the result is the number of the first
        /// feature found, scanning products in order.
        /// </summary>
        static void GetLicenseInfo(XElement license, uint dongleId, uint publicCode, out uint firstFeatureNumber)
        {
            firstFeatureNumber = 0;
            if (Convert.ToInt32(license.Element("isBroken").Value) == 1)
            {
                Console.WriteLine("License {0} in DL is broken", license.Attribute("licenseId").Value);
                return;
            }
            var dongleInfoXml = license.Element("dongleInfo");
            if (Convert.ToInt32(dongleInfoXml.Element("dongleId").Value) != dongleId)
            {
                Console.WriteLine("Wrong dongle ID ({0} != {1}), skipping", dongleInfoXml.Element("dongleId").Value, dongleId);
                return;
            }
            if (Convert.ToInt32(dongleInfoXml.Element("publicCode").Value) != publicCode)
            {
                Console.WriteLine("Wrong public ID ({0} != {1}), skipping", dongleInfoXml.Element("publicCode").Value, publicCode);
                return;
            }
            var licInfo = license.Element("licenseInfo");
            if (licInfo == null || licInfo.IsEmpty)
            {
                Console.WriteLine("Hardware dongle without license");
                return;
            }
            foreach (var product in licInfo.Elements("products"))
            {
                foreach (var feature in product.Elements("features"))
                {
                    // Only the first feature sets the result; later features are passed over.
                    if (firstFeatureNumber == 0)
                    {
                        firstFeatureNumber = Convert.ToUInt32(feature.Element("number").Value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when a feature number was found, login with the vendor codes succeeds
        /// and the feature check succeeds. Logout is reached only after a successful login.
        /// </summary>
        static bool HaveGoodKey(uint dongleId, uint publicCode, uint privateReadCode)
        {
            string local_details = "{\"dongleModel\": 0xffff, \"remoteMode\": 1}";
            uint firstFeatureNumber;
            GetLicensesInfo(dongleId, publicCode, out firstFeatureNumber);
            if (firstFeatureNumber == 0)
            {
                return false;
            }
            var feature = new GrdlicApi.Feature(firstFeatureNumber);
            var vendor_code = new VendorCodes(publicCode, privateReadCode, 0U);
            var ret = feature.Login(vendor_code, local_details);
            if (ret != Status.GrdlicOk)
            {
                return false;
            }
            ret = feature.Check(null);
            // The check status is captured before logging out, so the result reflects the check
            // and not the logout.
            feature.Logout();
            return ret == Status.GrdlicOk;
        }


        /// <summary>
        /// Writes a license's dongle, vendor, product and feature details to the console; a broken
        /// or empty license is reported on one line. Because first is reset for each product,
        /// firstFeatureNumber ends as the first feature of the last product that has features.
        /// </summary>
        static void PrintLicenseInfo(XElement license, out uint firstFeatureNumber)
        {
            firstFeatureNumber = 0;
            if(Convert.ToInt32(license.Element("isBroken").Value) == 1){
                Console.WriteLine("License {0} in DL is broken", license.Attribute("licenseId").Value);
                return;
            }
            var dongleInfoXml = license.Element("dongleInfo");
            // Dongle ID and public code are printed in decimal and as 8-digit hex, for example 26
            // / 0x0000001A.
            Console.WriteLine("Hardware dongle: ID {0} / 0x{0:X8}. Model: {1}. Vendor public code: {2} / 0x{2:X8}",
                    Convert.ToInt32(dongleInfoXml.Element("dongleId").Value),
                    dongleInfoXml.Element("dongleModel").Value,
                    Convert.ToInt32(dongleInfoXml.Element("publicCode").Value)
            );
            var licInfo = license.Element("licenseInfo");
            if (licInfo == null || licInfo.IsEmpty)
            {
                Console.WriteLine("Hardware dongle without license");
                return;
            }
            Console.WriteLine("License {0} vendor public {1} vendor company {2} products count {3} ",
                        licInfo.Element("licenseId").Value,
                        licInfo.Element("vendorPublicCode").Value,
                        licInfo.Element("vendorCompanyName").Value,
                        licInfo.Element("productsCount").Value);
            var products = licInfo.Elements("products");
            Console.WriteLine("\tProducts:");
            foreach (var product in products)
            {
                Console.WriteLine("\tProduct {0} with number {1} [modification {2}] with {3} features",
                        product.Element("name").Value,
                        product.Element("number").Value,
                        product.Element("modification").Value,
                        product.Element("featuresCount").Value);
                var features = product.Elements("features");
                Console.WriteLine("\t\tFeatures:");
                bool first = false;
                foreach (var feature in features)
                {
                    if (!first)
                    {
                        firstFeatureNumber = Convert.ToUInt32(feature.Element("number").Value);
                        first = true;
                    }
                    Console.WriteLine("\t\tFeature {0} with number {1}",
                            feature.Element("name").Value,
                            feature.Element("number").Value,
                            feature.Element("restOfLifeTime").Value);
                }
            }
        }

        /// <summary>
        /// Parses a raw JSON license string the same way LoadLicenses does, and a null input prints
        /// nothing. With several licenses, the out value is whatever the last license printed set.
        /// </summary>
        static void PrintLicensesInfo(string licenses, out uint firstFeatureNumber)
        {
            firstFeatureNumber = 0;
            if (licenses == null)
                return;
            var quotas = new XmlDictionaryReaderQuotas();
            var xlicenses = XElement.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(licenses), quotas)).Elements("licenses");
            if (xlicenses == null) return;
            foreach (var license in xlicenses)
            {
                PrintLicenseInfo(license, out firstFeatureNumber);
            }
        }

        /// <summary>
        /// For each license, prints a Guardant:dongleId:publicCode:privRead line with both codes in
        /// hex, in the order DongleExists reads its arguments. For example, ID 26 prints as 1A;
        /// privRead is left for the user to replace.
        /// </summary>
        public static void ListKeys()
        {
            foreach (var license in LoadLicenses())
            {
                if (Convert.ToInt32(license.Element("isBroken").Value) == 1)
                {
                    Console.WriteLine("License {0} in DL is broken", license.Attribute("licenseId").Value);
                    // A broken license ends the whole listing, so licenses after it are not
                    // printed.
                    return;
                }
                var dongleInfoXml = license.Element("dongleInfo");
                Console.WriteLine("Guardant:{0:X}:{1:X}:privRead", Convert.ToInt32(dongleInfoXml.Element("dongleId").Value), Convert.ToInt32(dongleInfoXml.Element("publicCode").Value));
                Console.WriteLine("Note: replace privRead with your private read key");
            }
        }

        public static void ApiVersion()
        {
            uint version, major, minor;
            // Prints major.minor together with the returned status and version number.
            Status status = GrdlicApi.GrdGetApiVersion(out version, out major, out minor);
            Console.WriteLine("API: {2}.{3} ({0}, ret=0x{1:X})", status, version, major, minor);
        }

        /// <summary>
        /// Asks the library to blink the LED of the dongle with this ID.
        /// </summary>
        static void Blink(uint dongleId)
        {
            GrdlicApi.GrdLedBlink(dongleId);
        }
    }
}
