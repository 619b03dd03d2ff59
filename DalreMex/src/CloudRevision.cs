/*
 * Describes one saved setup revision as serialized by Newtonsoft.Json. It records who saved it and
 * when, its item revisions both as a list and as a compressed string, setup metadata, the revision
 * number and flags, and per-arch notes. CloudItemRevisionsString carries JsonIgnore, so the
 * serializer neither writes nor reads it, and only code inside the assembly can set it.
 */
using DalreMex.Modeling;
using System;
using System.Collections.Generic;
using DalreMex.Properties;
using Newtonsoft.Json;

namespace DalreMex
{
    public class CloudRevision
    {
        public string UserName { get; set; }
        public DateTime SavedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
        public List<CloudItemRevision> CloudItemRevisions { get; set; }

        public string CloudItemRevisionsCompressed { get; set; }

        [JsonIgnore]
        public string CloudItemRevisionsString { get; internal set; }

        public string SetupName { get; set; }
        public string CaseType { get; set; }
        public bool Active { get; set; }
        public string Alias { get; set; }
        public bool IsSetupPrep { get; set; }
        public string Version { get; set; }

        public int RevisionNumber { get; set; }

        public bool Latest { get; set; }
        public string SessionId { get; set; }
        public Note Notes { get; set; }

    }

    /// <summary>A setup's notes for each arch.</summary>
    public class Note
    {
        public string upperarch { get; set; }
        public string lowerarch { get; set; }
    }
}
