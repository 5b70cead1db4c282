/*
 * Builds a tree of names for SNMP object identifiers from the MIB module files in a directory, and
 * turns dotted numeric OIDs into dotted names. Load parses each *.mib file whose last-write time
 * has changed, strips ASN.1 comments, and for every MODULE-IDENTITY, OBJECT IDENTIFIER and
 * OBJECT-TYPE definition records the child's number and name under its parent's name. Oid2Name
 * then walks that tree down from root. One SortedList holds both the branches and the per-file
 * timestamps, and SaveMibCache and LoadMibCache write it as text and read it back, so that a later
 * Load parses only the files changed since.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;

namespace sdiscover
{
    public class MIB
    {

        /// <summary>
        /// Starts at the root branch and looks each number up in the branch named by the previous
        /// step. From the first number that cannot be resolved, that number and every later one are
        /// copied unchanged. Example: with only root loaded, "1.3.6" gives "iso" for 1, but no
        /// branch named iso exists, so the result is "iso.3.6".
        /// </summary>
        public string Oid2Name(string S)
        {
            string result = "";

            string[] A = S.Split(".".ToCharArray());

            string cPoint = "root";
            bool fEnd = false;

            for (int i = 0; i < A.Length; i++)
            {
                if (fEnd == false)
                {
                    // File timestamp entries live in MIBTree too, but as strings, so the cast
                    // gives null for them just as for absent names.
                    SortedList xMib = MIBTree[cPoint] as SortedList;

                    if (xMib != null)
                    {
                        cPoint = xMib[A[i]] as string;
                        if (cPoint == null)
                        {
                            fEnd = true;
                        }
                    }
                    else
                    {
                        fEnd = true;
                    }
                }

                if (fEnd) cPoint = A[i];

                if (result != "") result += ".";
                result += cPoint;
            }

            return result;
        }


        /// <summary>
        /// Each key is either a node name, whose value is a SortedList mapping a child number (as
        /// text) to the child's name, or a .mib file name, whose value is that file's last-write
        /// time as text.
        /// </summary>
        SortedList MIBTree = new SortedList();

        public MIB()
        {
        }

        /// <summary>
        /// Returns true when at least one file was parsed, so the caller knows the cache is out of
        /// date. A file is skipped when its stored timestamp, from an earlier Load or from
        /// LoadMibCache, equals its current last-write time.
        /// </summary>
        public bool Load(string Path)
        {
            SortedList ccitt = new SortedList();
            // The root branch is rebuilt on every call, replacing any root branch read from the
            // cache.
            MIBTree["root"] = ccitt;

            ccitt["0"] = "ccitt";
            ccitt["1"] = "iso";
            ccitt["2"] = "joint-iso-ccitt";

            bool fChanged = false;
         
            string[] Files = Directory.GetFiles(Path,"*.mib");
            for (int i=0 ; i<Files.Length; i++)
            {
                // skip previously loaded files

                string x = MIBTree[System.IO.Path.GetFileName(Files[i])] as string;

                if (x != File.GetLastWriteTime(Files[i]).ToString("yyyy-MM-dd HH:mm:ss"))
                {
                    string s;

                    using (StreamReader sr = new StreamReader(Files[i]))
                    {
                        s = sr.ReadToEnd();
                    }

                    // remove comments
                    string[] S = s.Split("\n".ToCharArray());

                    for (int j = 0; j < S.Length; j++)
                    {
                        int idx = S[j].IndexOf("--");
                        if (idx >= 0) S[j] = S[j].Substring(0,idx);
                    }

                    s = string.Join("\n", S);

                    // Padding to 79 characters and ending with a carriage return makes each
                    // progress line overwrite the previous one.
                    Console.Write(("Loading " + System.IO.Path.GetFileName(Files[i])).PadRight(79) + "\r");
       
                    int c = 0;

                    c += SearchFor(s, "MODULE-IDENTITY");
                    c += SearchFor(s, "OBJECT IDENTIFIER");
                    c += SearchFor(s, "OBJECT-TYPE");

                    x = File.GetLastWriteTime(Files[i]).ToString("yyyy-MM-dd HH:mm:ss");
                    MIBTree[System.IO.Path.GetFileName(Files[i])] = x;
                    fChanged = true;
                }

            }

            return fChanged;
        }

        public void LoadMibCache(string Path)
        {
            if (File.Exists(Path))
            {
                using (StreamReader sr = new StreamReader(Path))
                {
                    string x = "";
                    SortedList y = null;

                    string z;
            
                    while ((z = sr.ReadLine()) != null)
                    {
                        if (z.StartsWith("@"))
                        {
                            string[] A = z.Substring(1).Split("=".ToCharArray());
                            MIBTree[A[0]] = A[1];
                        }
                        else if (z.StartsWith(" "))
                        {
                            string[] A = z.Substring(1).Split("=".ToCharArray());
                            y[A[0]] = A[1];
                        }
                        else
                        {
                            x = z;
                            y = new SortedList();
                            MIBTree[x] = y;
                        }
                    }
                }
            }
        }

        public void SaveMibCache(string Path)
        {
            using (StreamWriter sw = new StreamWriter(Path))
            {
                string[] AA = new string[MIBTree.Count];
                MIBTree.Keys.CopyTo(AA,0);

                for (int i = 0; i < AA.Length; i++)
                {
                    if ( MIBTree[AA[i]] is SortedList )
                    {
                        sw.WriteLine(AA[i]);
                        SortedList Branch = MIBTree[AA[i]] as SortedList;

                        string[] BB = new string[Branch.Count];
                        Branch.Keys.CopyTo(BB, 0);

                        for (int j = 0; j < BB.Length; j++)
                        {
                            sw.WriteLine(" " + BB[j] + "=" + (Branch[BB[j]] as string));
                        }
                    }
                    else
                    {
                        sw.WriteLine("@" + AA[i] + "=" + MIBTree[AA[i]]);
                    }
                }
            }
        }

        /// <summary>
        /// For each occurrence of Identifier, takes the word just before it as the symbolic name
        /// and the text between the braces after the next "::=" as its OID value. It then stores
        /// the new name under the parent given by that value, together with every earlier pair
        /// along the path. Returns how many definitions were stored.
        /// </summary>
        private int SearchFor(string S,string Identifier)
        {
            int counter = 0;

            string OID = "", symbolicName = "";

            // The condition idx > 0 ends the loop if a match sits at the very start of the text.
            // Because idx is decreased by one below, the next search starts one character after
            // the current match.
            for (int idx = S.IndexOf(Identifier); idx > 0; idx = S.IndexOf(Identifier, idx + 2))
            {
                idx--;

                for (int i = idx; i >= 0; i--)
                {
                    // i stops where the preceding character is not a space or tab, just after the
                    // end of the name; a line break stops it too.
                    if (i == 0 || (S[i - 1] != ' ' && S[i - 1] != '\t'))
                    {
                        for (int j = i; j >= 0; j--)
                        {
                            // The name runs back over digits, hyphens and every character above
                            // '@'. Any other character, such as a space or a line break, marks its
                            // start.
                            if (j == 0 || (S[j - 1] <= 64 && S[j - 1] != '-' && (S[j - 1] < '0' || S[j - 1] > '9')))
                            {
                                try
                                {
                                    // found new symbol name

                                    symbolicName = S.Substring(j, i - j).Trim();

                                    // idx + 2 is one character past the start of the identifier,
                                    // so this finds the "::=" that follows this occurrence.
                                    int idx1 = S.IndexOf("::=", idx + 2);

                                    int idx2 = S.IndexOf("{", idx1 + 3);
                                    int idx3 = S.IndexOf("}", idx1 + 3);

                                    // Example: "ifTable OBJECT-TYPE ... ::= { interfaces 2 }"
                                    // gives the symbolic name "ifTable" and the OID "interfaces
                                    // 2".
                                    OID = S.Substring(idx2 + 1, idx3 - idx2 - 1).Trim().Replace("\t", " ");

                                    while (OID.IndexOf("  ") >= 0)
                                    {
                                        OID = OID.Replace("  ", " ");
                                    }


                                    // SYNTAX is left out because "SYNTAX OBJECT IDENTIFIER" inside
                                    // an OBJECT-TYPE would otherwise be taken as a definition
                                    // named SYNTAX.
                                    if (symbolicName != "" && symbolicName != "SYNTAX")
                                    {

                                        string[] A = OID.Split(" ".ToCharArray());

                                        // A dotted numeric value is passed through Oid2Name and
                                        // rebuilt as space-separated tokens. Each part still
                                        // numeric becomes "n(n)", parts that resolved to names are
                                        // dropped, and the last part is kept as it is.
                                        if (OID.StartsWith("1.3."))
                                        {
                                            string[] T = Oid2Name(OID).Split(".".ToCharArray());
                                            string r = "";
                                            for (int k = 0; k < T.Length - 1; k++)
                                            {
                                                if (char.IsNumber(T[k], 0))
                                                {
                                                    r += T[k] + "(" + T[k] + ") ";
                                                }
                                            }

                                            r += T[T.Length - 1];
                                            A = r.Split(" ".ToCharArray());
                                        }

                                        // p is the parent's name and q the new child's number.
                                        // With fewer than two tokens the index is out of range,
                                        // and the catch below takes over.
                                        string p = A[A.Length - 2].Split("(".ToCharArray())[0].Trim();

                                        string q = A[A.Length - 1].Trim();
                                    
                                        // Example: "iso org(3) dod(6) 1" stores org as 3 under iso
                                        // and dod as 6 under org. Then p is dod and q is 1, so the
                                        // new name lands at number 1 under dod.
                                        for (int k = 0; k < (A.Length - 2); k++)
                                        {
                                            string v = A[k].Split("()".ToCharArray())[0].Trim();

                                            string[] ss = A[k + 1].Split("()".ToCharArray());
                                            string w = ss[0].Trim();
                                            string z = ss[1].Trim();

                                            SortedList parent = MIBTree[v] as SortedList;
                                            if (parent == null)
                                            {
                                                parent = new SortedList();
                                                MIBTree[v] = parent;
                                            }

                                            if (z.IndexOf("(") > 0)
                                            {
                                                z = z.Split("()".ToCharArray())[1].Trim();
                                            }

                                            parent[z] = w;
                                        }


                                        SortedList child = MIBTree[p] as SortedList;
                                        if (child == null)
                                        {
                                            child = new SortedList();
                                            MIBTree[p] = child;
                                        }

                                        // A last token in name(number) form, such as
                                        // "internet(1)", is reduced to its number.
                                        if (q.IndexOf("(") > 0)
                                        {
                                            q = q.Split("()".ToCharArray())[1].Trim();
                                        }

                                        child[q] = symbolicName;

                                        counter++;
                                    }

                                }
                                catch
                                {
                                    // After an exception the scan goes on to the next possible
                                    // name start further left and tries again. When no exception
                                    // occurs, the break below ends the work on this occurrence.
                                    continue;
                                }

                                break;
                            }
                        }
                        break;
                    }
                }
            }

            return counter;
        }
    }
}
