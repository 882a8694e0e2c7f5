/*
 * Validates a deserialized catalogue tree before it is used. Catalogue.Check calls Family.Check,
 * which checks its own fields and walks each Subfamily and Model; for one family id,
 * Catalogue.Check also checks the RCF list. Each Check stops at the first problem and returns
 * false with a message, or returns true with "ok". The flag passed to Catalogue.Check is forwarded
 * to Family and RCF, where it decides whether picVersion and each RCF's file are required.
 * setFamilyID must be called before Check, because an unset id stays 0 and the RCF checks are
 * skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TALTEVAN.APIInteraction
{
    public class Catalogue
    {
        /// <summary>
        /// Set only through setFamilyID and compared against 8192 in Check to decide whether RCFs
        /// are required and cross-checked.
        /// </summary>
        int _familyId;

        public Family family;
        public IList<RCF> rcf;

        public void setFamilyID(int familyId)
        {
            _familyId = familyId;
        }

        public bool Check(out string resultMessage, bool externalInfoMustBePopulated)
        {
            if (family == null)
            {
                resultMessage = "Does not contain 'family'";
                return false;
            }
            else
            {
                if (!family.Check(out resultMessage, externalInfoMustBePopulated))
                {
                    resultMessage = "Error checking 'family'!\n" + resultMessage;
                    return false;
                }
                else
                {
                    bool areRCFspresent = false;
                    // A null list and an empty list are treated alike as absent.
                    if ((rcf != null) && (rcf.Count > 0))
                        areRCFspresent = true;

                    // Only for this family id must rcf be non-empty, every entry valid and every
                    // model's requested RCF defined; for any other id, rcf is ignored even when
                    // present.
                    if (_familyId == 8192)
                    {
                        if (areRCFspresent)
                        {
                            foreach (RCF rcfInstance in rcf)
                            {
                                // The first failing RCF stops the check, and its message is
                                // prefixed with that RCF's id.
                                if (!rcfInstance.Check(out resultMessage, externalInfoMustBePopulated))
                                {
                                    resultMessage = "Error checking 'rcf" + rcfInstance.id.ToString() + "'!\n" + resultMessage;
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            resultMessage = "RCF is not present as it ought to be";
                            return false;
                        }

                        // check if all needed RCFs are provided
                        // 1. prepare the list of existing RCFs
                        List<int> existingRCFids = new List<int>();
                        // Ids are collected as they are, so duplicate RCF ids are accepted.
                        foreach (RCF rcfInstance in rcf)
                            existingRCFids.Add(rcfInstance.id);

                        // 2. for each model - check if the RCF requested actually exists
                        foreach (Subfamily subfamily in family.subfamilies)
                        {
                            foreach (Model model in subfamily.models)
                            {
                                int requestedRCF;
                                // family.subfamilies and each model.config are non-null here
                                // because family.Check has passed. A model without key 78 gets
                                // requestedRCF 0 from TryGetValue, so it passes only if an RCF
                                // with id 0 exists.
                                model.config.TryGetValue(78, out requestedRCF);
                                if (!existingRCFids.Contains(requestedRCF))
                                {
                                    // For example, model 3 named X in subfamily 1 named Y that
                                    // requests RCF 5 gives "Undefined RCF5, used by 'Y | X'
                                    // (1:3)".
                                    resultMessage = string.Format("Undefined RCF{0}, used by '{1}' ({2})",
                                        requestedRCF,
                                        subfamily.name + " | " + model.name,
                                        subfamily.id + ":" + model.id);
                                    return false;
                                }
                            }
                        }
                    }

                    // finish it here
                    resultMessage = "ok";
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Top of the catalogue tree. picFile is never checked, and Check fills picVersionAsInt from
    /// picVersion.
    /// </summary>
    public class Family
    {
        public string name;
        public string picVersion;
        public int picVersionAsInt;
        public string picUrl;
        public string picFile;
        public string hash;
        public IList<Subfamily> subfamilies;

        /// <summary>
        /// binaryMustBeFulfilled only makes picVersion mandatory; picUrl, hash and subfamilies are
        /// required either way.
        /// </summary>
        public bool Check(out string resultMessage, bool binaryMustBeFulfilled)
        {
            if (name == null)
            {
                resultMessage = "Does not contain 'name'";
                return false;
            }
            else if ((picVersion == null) && binaryMustBeFulfilled)
            {
                resultMessage = "Does not contain 'picVersion'";
                return false;
            }
            else if ((0 == picVersionAsInt) && (picVersion != null))
            {
                // Parsing runs only while picVersionAsInt is still 0, so a value that is already
                // set is kept and picVersion is not read again.
                bool success = false;
                string[] picVersionTokens = picVersion.Split('.');
                // picVersion must have exactly two dot-separated parts, and each must be a byte
                // from 0 to 255, so "1.2.3", "1" and "256.0" are all rejected.
                if (2 == picVersionTokens.Length)
                {
                    byte[] picVersionParts = new byte[2];

                    try { success = byte.TryParse(picVersionTokens[0], out picVersionParts[0]); }
                    catch (Exception ex) { success = false; }

                    if (success)
                        try { success = byte.TryParse(picVersionTokens[1], out picVersionParts[1]); }
                        catch (Exception ex) { success = false; }

                    if (!success)
                    {
                        resultMessage = "Wrong 'picVersion'";
                        return false;
                    }
                    else
                    {
                        // Puts the first part in the high byte and the second in the low byte:
                        // "1.2" gives 1 << 8 | 2 = 258, and "2.10" gives 522.
                        picVersionAsInt = (ushort)((picVersionParts[0]) << 8 | (picVersionParts[1]));
                    }
                }
                else
                {
                    resultMessage = "Wrong 'picVersion'";
                    return false;
                }
            }
            // This starts a new chain, so these checks run after a successful parse and also when
            // parsing was skipped.
            if (picUrl == null)
            {
                resultMessage = "Does not contain 'picUrl'";
                return false;
            }
            else if (hash == null)
            {
                resultMessage = "Does not contain 'hash'";
                return false;
            }
            else if (subfamilies == null)
            {
                resultMessage = "Does not contain 'subfamilies'";
                return false;
            }
            else if (subfamilies.Count == 0)
            {
                resultMessage = "'subfamilies' is empty";
                return false;
            }
            else
            {
                foreach (Subfamily subfamily in subfamilies)
                {
                    // A failing subfamily's message is passed up without a prefix.
                    if (!subfamily.Check(out resultMessage))
                        return false;
                }
                resultMessage = "ok";
                return true;
            }
        }
    }

    /// <summary>
    /// id is not validated here; it appears only in Catalogue's undefined-RCF message.
    /// </summary>
    public class Subfamily
    {
        public int id;
        public string name;
        public IList<Model> models;

        public bool Check(out string resultMessage)
        {
            if (name == null)
            {
                resultMessage = "Does not contain 'name'";
                return false;
            }
            else if (models == null)
            {
                resultMessage = "Does not contain 'models'";
                return false;
            }
            else if (models.Count == 0)
            {
                resultMessage = "'models' is empty";
                return false;
            }
            else
            {
                foreach (Model model in models)
                {
                    if (!model.Check(out resultMessage))
                        return false;
                }
                resultMessage = "ok";
                return true;
            }
        }
    }
    public class Model
    {
        public int id;
        public string name;

        [JsonConverter(typeof(DictionaryOrEmptyArrayConverter<int, int>))]
        public Dictionary<int, int> config;

        /// <summary>
        /// config may be empty and still pass, because only its presence is required.
        /// </summary>
        public bool Check(out string resultMessage)
        {
            if (name == null)
            {
                resultMessage = "Does not contain 'name'";
                return false;
            }
            else if (config == null)
            {
                resultMessage = "Does not contain 'config'";
                return false;
            }
            else
            {
                resultMessage = "ok";
                return true;
            }
        }
    }
    
    public class RCF
    {
        public int id;
        public int version;
        public int crc;
        public string file;

        /// <summary>
        /// Only file is checked, and only when binaryMustBeFulfilled is true; id, version and crc
        /// are accepted as they are.
        /// </summary>
        public bool Check(out string resultMessage, bool binaryMustBeFulfilled)
        {
            if ((file == null) && binaryMustBeFulfilled)
            {
                resultMessage = "Does not contain 'file'";
                return false;
            }
            else
            {
                resultMessage = "ok";
                return true;
            }
        }
    }
}
