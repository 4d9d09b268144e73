/*
 * A console tool that prints the current Windows user, domain, forest and the current domain's
 * controllers, then counts person user accounts in Active Directory domains. With an empty command
 * line it collects domain names from the current forest and from the trust relationships of the
 * current domain and forest, and counts users in each. Otherwise -s, -f and -d arguments build a
 * DirectoryContext for a named server, forest or domain. Credentials from -u and -p are kept in
 * static fields and reused by every later context, including the one GetDomainSafe builds for each
 * count. GetAdUsers is lazy, so its search runs only when Main calls Count() on it.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace AD_test_2
{
    internal class Program
    {
        /// <summary>
        /// Set once in Main, before GetDomains reads them.
        /// </summary>
        private static Domain currentDomain;
        private static Forest currentForest;
        private static string checkPath;
        private static DirectoryContext dc;
        /// <summary>
        /// While this stays empty, every DirectoryContext is built without credentials, so queries
        /// run as the current Windows identity.
        /// </summary>
        private static string userName = string.Empty;
        private static string password = string.Empty;
        /// <summary>
        /// The only attribute requested by the search in GetAdUsers, and the one read back from
        /// each result.
        /// </summary>
        private static string AD_NAME = "samaccountname";
        private static void Main(string[] args)
        {
            try
            {
                // Any argument starting with -h or -? prints usage and exits, and the return means
                // the body runs at most once however many help arguments are given.
                foreach (var arg in args.Where(arg => arg.StartsWith("-h") || arg.StartsWith("-?")))
                {
                    Console.WriteLine("Command-line arguments:\n");
                    Console.WriteLine("\"-s\" - Directory Context Type - DirectoryServer\nFor Example:\n{0,25}\n", "-s:<domain_controller>");
                    Console.WriteLine("\"-f\" - Directory Context Type - Forest\nFor Example:\n{0,25}\n", "-f:<forest_name>");
                    Console.WriteLine("\"-d\" - Directory Context Type - Domain\nFor Example:\n{0,25}\n", "-d:<domain_name>");
                    Console.WriteLine("\"-u\" - User name\nFor Example:\n{0,25}\n", "-u:<user_name>");
                    Console.WriteLine("\"-p\" - Password\nFor Example:\n{0,25}\n", "-p:<password>");
                    System.Console.WriteLine("Press any key...");
                    System.Console.ReadKey();
                    return;
                }

                Console.WriteLine("\nCurrent version - \"{0}\"", Assembly.GetExecutingAssembly().GetName().Version);
                Console.WriteLine("Current user - \"{0}\"", WindowsIdentity.GetCurrent().Name);

                // If this or the forest lookup throws, control jumps to the catch blocks below and
                // nothing else runs.
                currentDomain = Domain.GetCurrentDomain();
                Console.WriteLine("Current domain - \"{0}\"", currentDomain);
                currentForest = Forest.GetCurrentForest();
                Console.WriteLine("Current forest - \"{0}\"\n", currentForest);
                Console.WriteLine("Domain controllers for current domain");

                foreach (var item in currentDomain.DomainControllers)
                {
                    Console.WriteLine("{0, 45}", item);
                }
               
                // Any argument at all, even an unrecognised one, takes this branch, so the
                // automatic all-domains scan runs only when the command line is empty.
                if (args.Length != 0)
                {
                    // Each -u: argument overwrites userName after its three-character prefix is
                    // removed, so "-u:admin" gives "admin". The password is read only inside this
                    // loop, so -p: without -u: is ignored.
                    foreach (var arg in args.Where(arg => arg.StartsWith("-u:")))
                    {
                        userName = arg.Remove(0, 3);
                        Console.WriteLine("Username - {0}", userName);
                        // When several -p: arguments are given, the last one wins. A -u: without
                        // any -p: leaves the password empty, and the program stops before any
                        // query.
                        foreach (var arg2 in args.Where(arg => arg.StartsWith("-p:"))) password = arg2.Remove(0, 3);
                        if (password == string.Empty)
                        {
                            Console.WriteLine("{0}\n", "Password is empty.\n\nPress any key...");
                            System.Console.ReadKey();
                            return;
                        }
                    }
                    
                    // Each -s: value names a domain controller. Forest.GetForest resolves the
                    // forest that server belongs to, then every domain in it is listed and
                    // counted. Several -s: arguments are handled in order.
                    foreach (var arg in args.Where(arg => arg.StartsWith("-s:")))
                    {
                        Console.WriteLine("\n{0}", "Get domains by controller name");
                        checkPath = arg.Remove(0, 3);

                        dc = userName != string.Empty ? new DirectoryContext(DirectoryContextType.DirectoryServer, checkPath, userName, password) : new DirectoryContext(DirectoryContextType.DirectoryServer, checkPath);

                        Forest forest = Forest.GetForest(dc);
                        if (forest.Domains.Count > 0)
                        {
                            Console.WriteLine(string.Format("Domains count - {0}", forest.Domains.Count));
                            foreach (var item in forest.Domains) Console.WriteLine("{0,45}", item);
                            foreach (var item in forest.Domains)
                            {
                                // Count() is what drives the lazy GetAdUsers search. The domain's
                                // ToString value is passed as the name to look up again.
                                Console.WriteLine("{0,45} - {1}", "Result", GetAdUsers(item.ToString()).Count());
                            }
                        }
                        else Console.WriteLine("{0,45}", "<not found>");
                    }
                  
                    // Same as the -s: branch, but the value is taken as a forest name.
                    foreach (var arg in args.Where(arg => arg.StartsWith("-f:")))
                    {
                        Console.WriteLine("\n{0}", "Get domains by forest name");
                        checkPath = arg.Remove(0, 3);

                        dc = userName != string.Empty ? new DirectoryContext(DirectoryContextType.Forest, checkPath, userName, password) : new DirectoryContext(DirectoryContextType.Forest, checkPath);

                        Forest forest = Forest.GetForest(dc);
                        if (forest.Domains.Count > 0)
                        {
                            Console.WriteLine(string.Format("Domains count - {0}", forest.Domains.Count));
                            foreach (var item in forest.Domains)
                            {
                                Console.WriteLine("{0,45}", item);
                            }
                            foreach (var item in forest.Domains)
                            {
                                Console.WriteLine("{0,45} - {1}", "Result", GetAdUsers(item.ToString()).Count());
                            }
                        }
                        else Console.WriteLine("{0,45}", "<not found>");
                    }

                    foreach (var arg in args.Where(arg => arg.StartsWith("-d:")))
                    {
                        Console.WriteLine("\n{0}", "Get domain by name");
                        checkPath = arg.Remove(0, 3);
                        // A domain that cannot be found makes Domain.GetDomain throw. That exits
                        // to the outer catch blocks and skips any remaining -d: arguments.
                        dc = userName != string.Empty ? new DirectoryContext(DirectoryContextType.Domain, checkPath, userName, password) : new DirectoryContext(DirectoryContextType.Domain, checkPath);

                        var domain = Domain.GetDomain(dc);
                        Console.WriteLine("{0,45}", domain);
                        Console.WriteLine("{0,45} - {1}", "Result", GetAdUsers(domain.Name).Count());
                    }
                }
                else
                {
                    Console.WriteLine("Get all domains");
                    foreach (var domainName in GetDomains())
                    {
                        Console.WriteLine("{0,45} - {1}\n", "Result", GetAdUsers(domainName).Count());
                    }
                }
            }
            catch (ActiveDirectoryServerDownException)
            {
                Console.WriteLine("\n{0}\n", "ActiveDirectoryServerDownException");
            }
            catch (ActiveDirectoryOperationException)
            {
                Console.WriteLine("\n{0}\n", "ActiveDirectoryOperationException");
            }

            catch (Exception ex)
            {
                Console.WriteLine("\n{0}\n", ex.Message);
            }

            Console.WriteLine("\nPress any key...");
            System.Console.ReadKey();
        }

        /// <summary>
        /// Gathers domain names into a HashSet, so a domain that appears both in the forest and as
        /// a trust target is counted only once. The set's enumeration order is not guaranteed.
        /// Because the only yield comes after the try, all three listings print before Main gets
        /// its first name. If a later query throws, the names already added are still returned.
        /// </summary>
        public static IEnumerable<string> GetDomains()
        {
            HashSet<string> result = new HashSet<string>();
            try
            {
                Console.WriteLine("\nGet all domains from current forest");
                DomainCollection domains = currentForest.Domains;
                if (domains.Count > 0)
                {
                    Console.WriteLine(string.Format("Domains count - {0}", domains.Count));
                    foreach (Domain item in domains)
                    {
                        Console.WriteLine("{0,45}", item.Name);
                        result.Add(item.Name);
                    }
                }
                else Console.WriteLine("{0,45}", "<not found>"); Console.WriteLine("End\n");
                
                Console.WriteLine("Get all trust relationship from current domain");
                var allDomainTrustRelationships = currentDomain.GetAllTrustRelationships();
                if (allDomainTrustRelationships.Count > 0)
                {
                    Console.WriteLine(string.Format("Domains count - {0}", allDomainTrustRelationships.Count));
                    foreach (TrustRelationshipInformation item in allDomainTrustRelationships)
                    {
                        Console.WriteLine("{0,45}", item.TargetName);
                        result.Add(item.TargetName);
                    }
                }
                else Console.WriteLine("{0,45}", "<not found>"); Console.WriteLine("End\n");

                Console.WriteLine("Get all trust relationship from current forest");
                var allForestTrustRelationships = currentForest.GetAllTrustRelationships();
                // Unlike the two listings above, the count is printed before the check, so an
                // empty result prints "Domains count - 0" followed by the placeholder.
                Console.WriteLine(string.Format("Domains count - {0}", allForestTrustRelationships.Count));
                if (allForestTrustRelationships.Count > 0)
                {
                    
                    foreach (TrustRelationshipInformation item in allForestTrustRelationships)
                    {
                        Console.WriteLine("{0,45}", item.TargetName);
                        result.Add(item.TargetName);
                    }
                }
                else Console.WriteLine("{0,45}", "<not found>"); Console.WriteLine("End\n");
                domains = null; allDomainTrustRelationships = null; allForestTrustRelationships = null; 

            }
            catch (ActiveDirectoryServerDownException)
            {
                Console.WriteLine("\n{0}\n", "ActiveDirectoryServerDownException");
            }
            catch (ActiveDirectoryOperationException)
            {
                Console.WriteLine("\n{0}\n", "ActiveDirectoryOperationException");
            }
            catch (Exception ex)
            {
                Console.WriteLine("\n{0}\n", ex.Message);
            }

            foreach (var domain in result) yield return domain;
        }

        /// <summary>
        /// Yields the account-name value of each person user in the domain. Nothing, not even the
        /// first console line, happens until the caller enumerates. If GetDomainSafe returns null,
        /// the sequence is empty and Count() gives 0. The using declarations dispose the domain,
        /// entry, searcher and result collection when enumeration ends or the enumerator is
        /// disposed.
        /// </summary>
        public static IEnumerable<string> GetAdUsers(string domainName)
        {
            Console.WriteLine("\nGet count user from domain {0}", domainName);
            Console.WriteLine("{0,45} - {1}", "Get Domain safe", domainName);
            using Domain domain = GetDomainSafe(domainName);
            if (domain == null) yield break;
            using DirectoryEntry adAuth = domain.GetDirectoryEntry();
            using DirectorySearcher searcher = new DirectorySearcher(adAuth);
            {
                // Computer accounts also have objectClass user, so objectCategory=person is what
                // limits the count to people.
                searcher.Filter = "(&(objectClass=user)(objectCategory=person))";
                // A nonzero page size turns on paged searching, so FindAll returns results beyond
                // the server's per-query size limit, fetched page by page.
                searcher.PageSize = 1000;
                searcher.PropertiesToLoad.AddRange(new[] { AD_NAME });
                Console.WriteLine("{0,47} {1}","Start search in domain -", domainName);
                using SearchResultCollection resEnt = searcher.FindAll();
                {
                    foreach (SearchResult sre in resEnt)
                    {
                        // Entries without the attribute are skipped, so they are not counted.
                        if (sre == null) continue;
                        var name = sre.Properties[AD_NAME];
                        if (name.Count == 0) continue;
                        yield return name[0].ToString();
                    }
                    Console.WriteLine("{0,45}", "Search end");
                }
            }
        }

        /// <summary>
        /// Builds a Domain-type context with the same optional credentials used in Main. Returns
        /// null on a non-Windows platform or for a domain that is not found. Other exceptions, such
        /// as a server being down, propagate: out of the GetAdUsers enumeration and then into
        /// Main's catch blocks.
        /// </summary>
        private static Domain GetDomainSafe(string domainName)
        {
            try
            {
                CheckOS();
                DirectoryContext context = userName != string.Empty ? new DirectoryContext(DirectoryContextType.Domain, domainName, userName, password) : new DirectoryContext(DirectoryContextType.Domain, domainName);
                return Domain.GetDomain(context);
            }
            catch (PlatformNotSupportedException)
            {
                return null;
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                return null;
            }
        }

        private static void CheckOS()
        {
            // The thrown exception is caught in GetDomainSafe and turned into a null result.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) throw new PlatformNotSupportedException();
        }
    }
}
