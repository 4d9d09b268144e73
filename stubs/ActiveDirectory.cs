// Stand-in for Active Directory, which can't be had off Windows: the types of
// System.DirectoryServices.ActiveDirectory that Program.cs calls, compiled in only off Windows by
// src/AD_test_2.csproj. It is not a directory server. Each time it is asked, it reads the directory
// from the text file named by the environment variable AD_DIRECTORY, one record a line, fields split
// on spaces:
//   current <domain>
//   domain <name> <forest> <controller>...
//   domaintrust <domain> <target>
//   foresttrust <forest> <target>
// Names compare without regard to case; lists keep the file's order. Credentials are taken and not
// checked: sign-in is not rebuilt.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
    internal enum DirectoryContextType
    {
        Domain,
        Forest,
        DirectoryServer
    }

    internal class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name)
        {
            ContextType = contextType;
            Name = name;
        }

        public DirectoryContext(DirectoryContextType contextType, string name, string userName, string password) : this(contextType, name)
        {
        }

        public DirectoryContextType ContextType { get; }

        public string Name { get; }
    }

    /// <summary>
    /// Only TargetName is modelled, and it has a public setter; the library's class is read-only
    /// and also gives the source name, trust type and direction.
    /// </summary>
    internal class TrustRelationshipInformation
    {
        public string TargetName { get; set; }
    }

    internal class DomainCollection : List<Domain>
    {
        public DomainCollection(IEnumerable<Domain> domains) : base(domains)
        {
        }
    }

    internal class Domain : IDisposable
    {
        private readonly string[] record;

        private Domain(string[] record)
        {
            this.record = record;
        }

        public string Name => record[1];

        internal string ForestName => record[2];

        /// <summary>
        /// Controllers come back as plain names in a new list on each read, where the library gives
        /// a DomainControllerCollection of DomainController objects.
        /// </summary>
        public List<string> DomainControllers => record.Skip(3).ToList();

        public static Domain GetCurrentDomain()
        {
            var current = DirectoryFile.Records("current").FirstOrDefault();
            if (current == null)
            {
                throw new ActiveDirectoryOperationException("Current security context is not associated with an Active Directory domain or forest.");
            }
            return GetDomain(new DirectoryContext(DirectoryContextType.Domain, current[1]));
        }

        public static Domain GetDomain(DirectoryContext context)
        {
            // The context type is ignored and the name is matched only against domain names, so a
            // DirectoryServer context that names a controller fails here; the library accepts a
            // server context.
            var record = DirectoryFile.Records("domain").FirstOrDefault(fields => DirectoryFile.Same(fields[1], context.Name));
            if (record == null)
            {
                throw new ActiveDirectoryObjectNotFoundException(string.Format("The domain \"{0}\" does not exist or could not be contacted.", context.Name));
            }
            return new Domain(record);
        }

        internal static IEnumerable<Domain> All()
        {
            return DirectoryFile.Records("domain").Select(record => new Domain(record));
        }

        public List<TrustRelationshipInformation> GetAllTrustRelationships()
        {
            return DirectoryFile.Trusts("domaintrust", Name);
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry("LDAP://" + Name);
        }

        // Holds no handle to release.
        public void Dispose()
        {
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Unlike the library's Forest, this class does not implement IDisposable.
    /// </summary>
    internal class Forest
    {
        private Forest(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public DomainCollection Domains => new DomainCollection(Domain.All().Where(domain => DirectoryFile.Same(domain.ForestName, Name)));

        public static Forest GetCurrentForest()
        {
            return new Forest(Domain.GetCurrentDomain().ForestName);
        }

        public static Forest GetForest(DirectoryContext context)
        {
            if (context.ContextType == DirectoryContextType.DirectoryServer)
            {
                var served = Domain.All().FirstOrDefault(domain => domain.DomainControllers.Any(controller => DirectoryFile.Same(controller, context.Name)));
                if (served == null)
                {
                    throw new ActiveDirectoryServerDownException(string.Format("The server \"{0}\" is not operational.", context.Name));
                }
                return new Forest(served.ForestName);
            }
            var member = Domain.All().FirstOrDefault(domain => DirectoryFile.Same(domain.ForestName, context.Name));
            if (member == null)
            {
                throw new ActiveDirectoryObjectNotFoundException(string.Format("The forest \"{0}\" does not exist or could not be contacted.", context.Name));
            }
            return new Forest(member.ForestName);
        }

        public List<TrustRelationshipInformation> GetAllTrustRelationships()
        {
            return DirectoryFile.Trusts("foresttrust", Name);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    internal class ActiveDirectoryOperationException : Exception
    {
        public ActiveDirectoryOperationException(string message) : base(message)
        {
        }
    }

    internal class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message)
        {
        }
    }

    internal class ActiveDirectoryServerDownException : Exception
    {
        public ActiveDirectoryServerDownException(string message) : base(message)
        {
        }
    }

    // Reads the records of one kind from the file named by AD_DIRECTORY; none when it is unset or empty.
    internal static class DirectoryFile
    {
        public static List<string[]> Records(string kind)
        {
            string path = Environment.GetEnvironmentVariable("AD_DIRECTORY");
            if (string.IsNullOrEmpty(path))
            {
                return new List<string[]>();
            }
            return File.ReadAllLines(path)
                .Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length > 0 && Same(fields[0], kind))
                .ToList();
        }

        public static List<TrustRelationshipInformation> Trusts(string kind, string name)
        {
            return Records(kind)
                .Where(fields => Same(fields[1], name))
                .Select(fields => new TrustRelationshipInformation { TargetName = fields[2] })
                .ToList();
        }

        public static bool Same(string first, string second)
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }
    }
}
