/*
 * Fetches RFC text files for a range of numbers and cuts each ASN.1 module in them into its own
 * .mib file. Outside extract-only mode, an RFC already on disk is skipped entirely and a missing
 * one is downloaded first. Each RFC text has its page headers and footers stripped. Each
 * DEFINITIONS ... BEGIN ... END block is then located with SearchForBEGIN and SearchForEND and
 * written to the MIB directory under a source header. SearchForEND calls SearchForBEGIN to count
 * nested BEGINs, so it returns the END that matches the module's own BEGIN.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;

namespace sdiscover
{
    public class Rfc2Mib
    {
        public void DownloadAndExtract(string RFCPath, string MIBPath, string RFCUrl, int RFCFirstNumber, int RFCLastNumber, bool ExtractOnly)
        {
            using (WebClient wc = new WebClient())
            for (int RFCNumber = RFCFirstNumber; RFCNumber <= RFCLastNumber; RFCNumber++)
            {
                // Any "{n}" in RFCUrl is replaced by the RFC number. The local copy is named like
                // rfc1213.txt.
                string FilenameIn = RFCPath + Path.DirectorySeparatorChar + "rfc" + RFCNumber + ".txt";
                
                if (ExtractOnly || !File.Exists(FilenameIn))
                {
                    if (!ExtractOnly)
                    {
                        try
                        {
                            Console.Write(("Downloading RFC" + RFCNumber).PadRight(79) + "\r");

                            // Downloading to a ".~" name and renaming only after success means a
                            // failed download leaves no rfcN.txt, so a later run tries again.
                            wc.DownloadFile(RFCUrl.Replace("{n}", RFCNumber.ToString()), FilenameIn + ".~");
                            File.Move(FilenameIn + ".~", FilenameIn);
                        }
                        catch 
                        {
                            // The error is only reported, and processing goes on with the next
                            // number.
                            Console.Error.WriteLine(("Error downloading RFC" + RFCNumber).PadRight(79));
                        }
                    }


                    if (File.Exists(FilenameIn))
                    {
                        Console.Write(("Reading RFC" + RFCNumber).PadRight(79) + "\r");

                        string[] A;

                        string FileContent;

                        using (StreamReader sr = new StreamReader(FilenameIn))
                        {
                            // The pages of an RFC text are separated by form feeds.
                            A = (FileContent = sr.ReadToEnd()).Split('\f');
                        }

                        for (int i = 0; i < A.Length; i++)
                        {
                            string[] L = A[i].Split("\n".ToCharArray());

                            // Only the first non-blank line among the first ten is checked, and it
                            // is blanked if it begins with "RFC " followed by this number.
                            if (i > 0)
                            { 
                                // remove header of next pages
                                for (int j = 0; j < 10; j++)
                                {
                                    if (j >= L.Length) break;

                                    if (L[j].Trim().StartsWith("RFC " + RFCNumber))
                                    {
                                        L[j] = "";
                                        break;
                                    }
                                    else if (L[j].Trim() != "")
                                    {
                                        break;  // no empty line
                                    }
                                }
                            }

                            // Only the last non-blank line among the final nine is checked, and it
                            // is blanked when it ends in "]" and contains "[Page ".
                            if ( i < (A.Length - 1))
                            {
                                // remove footer of previous pages

                                for (int j = L.Length - 1; j > (L.Length - 10) ; j--)
                                {
                                    if (j == -1) break;

                                    if (L[j].Trim().EndsWith("]") && L[j].Trim().IndexOf("[Page ") > 0)
                                    {
                                        L[j] = "";
                                        break;
                                    }
                                    else if (L[j].Trim() != "")
                                    {
                                        break;  // OR no empty line
                                    }


                                }
                            }

                            A[i] = string.Join("\n",L);

                        }

                        // The pages are joined with line breaks, so the form feeds disappear.
                        FileContent = string.Join("\n",A);

                     
                        string Headers = "";
                        string MibCache = "";
                        string MibName = "";

                        int idx = FileContent.IndexOf("DEFINITIONS");
                        while ( idx > 0 )
                        {
                            // 11 is the length of "DEFINITIONS"; BEGIN must follow within 128
                            // characters, else the word is prose and the search moves on.
                            int pStart = SearchForBEGIN(FileContent, idx + 11, 128);
                            if (pStart < 0) { idx = FileContent.IndexOf("DEFINITIONS", idx + 11); continue; }

                            int pEnd = SearchForEND(FileContent, pStart + 5);
                            // Without a matching END, nothing more of this RFC is extracted.
                            if (pEnd < 0) break;

                            // search backwards to get the name, skipping comment lines

                            string s = "";

                            // Walks back from just before DEFINITIONS to the line holding the
                            // module name, stepping over a brace-enclosed OID between the name and
                            // DEFINITIONS. The walk repeats from that line's start while the line
                            // found is an ASN.1 comment.
                            int j = idx - 1;

                            int idt = 0;

                            do
                            {
                                while ( j > 0 && FileContent[j] > ' ' ) j--;

                                while ( j > 0 && FileContent[j-1] <= ' ' ) j--;
                                if ( j > 0 && FileContent[j-1] == '}' )
                                {
                                    // skip OID
                                    while ( j > 0 && FileContent[j] != '{' ) j--;
                                    while ( j > 0 && FileContent[j-1] <= ' ' ) j--;
                                }

                                // end is just past the name. j then moves back to the start of
                                // that line, so s is the line's text up to the end of the name.
                                int end = j;
                                while ( j > 0 && FileContent[j-1] >= ' ' ) j--;

                                s = FileContent.Substring(j, end - j);

                                idt = 0;
                                while ( s[idt] == ' ' ) idt++;

                                s = s.Trim();
                            }
                            while (s.StartsWith("--"));

                            // The module runs from the name to the end of "END" (pEnd + 3). The
                            // same indentation is removed from every later line, so with idt 3,
                            // "\n   ifIndex" becomes "\nifIndex".
                            MibCache = FileContent.Substring(j + idt, pEnd - j + 3 - idt).Replace("\n" + "".PadRight(idt, ' '), "\n");
                         
                            // replace more than two consequent empty lines by one

                            int p = MibCache.LastIndexOf("\n\n\n");
                            // Each pass removes one newline from the run found and then searches
                            // again from that spot toward the start.
                            while ( p >= 0 )
                            {
                                MibCache = MibCache.Remove( p , 1 );
                                p = MibCache.LastIndexOf("\n\n\n", p + 3 );
                            }


                            // When a module name repeats within the same RFC, the new text is
                            // appended to the earlier one and the same file is rewritten with
                            // both. A new name starts a fresh header naming the source file or URL
                            // and today's date.
                            if (s != MibName)
                            {
                                Headers = "-- Source: " + ( ExtractOnly ? "rfc" + RFCNumber + ".txt" : RFCUrl.Replace("{n}",RFCNumber.ToString()) ) + "\n-- Date extracted: " + DateTime.Now.ToString("yyyy-MM-dd") + "\n\n";
                                MibName = s;
                            }
                            else
                            {
                                Headers += "\n\n";
                            }

                            Headers += MibCache;
                          

                            Console.Write(("Saving RFC" + RFCNumber.ToString().PadLeft(4,'0') + "_" + s).PadRight(79) + "\r");

                            // Example: RFC 791 with a module named X gives RFC0791_X.mib. An
                            // existing file with that name is overwritten.
                            string FilenameOut = MIBPath + Path.DirectorySeparatorChar + "RFC" + RFCNumber.ToString().PadLeft(4,'0') + "_" + s + ".mib";

                            using (StreamWriter sw = new StreamWriter(FilenameOut))
                            {
                                sw.Write(Headers);
                            }

                            // The search for the next DEFINITIONS resumes after this module's END.
                            idx = FileContent.IndexOf("DEFINITIONS", pEnd);
                        }
                    }
                }
            }
        }


        
        /// <summary>
        /// Looks for "BEGIN" within the Len characters starting at Start, and accepts it only when
        /// "::=" occurs in the up to 50 characters before it, so a BEGIN in prose is passed over.
        /// Returns the index of the accepted BEGIN, or -1.
        /// </summary>
        private int SearchForBEGIN(string Buffer, int Start, int Len)
        {
            int Result = -1;
            int i = -1;
            int j = -1;

            i = Buffer.IndexOf("BEGIN", Start, Len);
            while ( i >= 0)
            {
                int k = i - Start;
                if (k > 50) k = 50;
                
                j = Buffer.LastIndexOf("::=", i, k);
                
                if (j >= 0)
                {
                    Result = i;
                    break;
                }

                // Moves the window past the rejected BEGIN while keeping the window's end where it
                // was.
                Len -= i + 5 - Start;
                Start = i + 5;
                i = Buffer.IndexOf("BEGIN", Start, Len);
            }
            
            return Result;
        }

        /// <summary>
        /// Returns the index of the END that closes a block whose BEGIN ends just before Start, or
        /// -1. An END counts only when whitespace precedes it, and x tracks nested blocks that are
        /// still open.
        /// </summary>
        private int SearchForEND(string Buffer, int Start)
        {
            int Result = -1;
            int i = -1;
            int j = Start;

            int x = 0;

            i = Buffer.IndexOf("END", Start);

            while ( i > 0 && Buffer.Substring(i - 1, 1).Trim() != "" ) 
                i = Buffer.IndexOf("END", i + 3);

            while (i >= 0)
            {
                // Counts the accepted BEGINs between the previous END (or Start) and this END;
                // each of them needs a later END.
                j = SearchForBEGIN(Buffer, j, i - j);
                while (j >= 0)
                {
                    j += 5;
                    x++;
                    j = SearchForBEGIN(Buffer, j, i - j);
                }

                // No nested block is still open, so this END closes the module.
                if (x == 0)
                {
                    Result = i;
                    break;
                }

                j = i + 3;
                i = Buffer.IndexOf("END", i + 3);
                while ( i > 0 && Buffer.Substring(i - 1, 1).Trim() != "" ) 
                    i = Buffer.IndexOf("END", i + 3);
  
                // The END just passed closes one of the open nested blocks.
                if (i >= 0) x--;
            }

            return Result;

        }
    }
}
