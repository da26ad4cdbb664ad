/*
 * Command-line tool that encrypts or decrypts one password through PasswordConverter, prints the
 * result and can append it to a file. Main reads an optional flag, the password and an optional
 * file name from the arguments, and any exception is reported by its message only.
 */
using System;
using System.IO;
using DotNetAgent.Util;

namespace PasswordUtility
{
	class PwdUtil
	{
        static void Main(string[] args)
		{
			try
			{
		        bool encrypt = true;
        	    bool writeToFile = false;
                int len = args.Length;
        
                if (len < 1 || len > 3) 
                {
                    PrintUsage();
                    return;
                }

                string strPassword = args[0];
                // Without a flag the password is args[0], so a second argument is the file name;
                // the flag cases below shift this check one slot later.
                writeToFile = (len > 1);
                string fileName = string.Empty;

                switch(args[0].ToLower())
                {
                    case "/d":
                    case "-d":
                        encrypt = false;                            
                        // With a flag, "-d abc out.txt" gives len 3, password "abc" and output to
                        // args[2].
                        strPassword = args[1];
                        writeToFile = (len > 2);
                        break;

                    case "/e":
                    case "-e":
                        strPassword = args[1];
                        writeToFile = (len > 2);
                        break;

                    // An unrecognised first argument is taken as the password itself, with
                    // encryption as the default.
                    default:
                        break;

                    case "/?":
                    case "?":
                        PrintUsage();
                        return;
                }

                strPassword = encrypt?PasswordConverter.EncryptPassword(strPassword):PasswordConverter.DecryptPassword(strPassword);               
                Console.WriteLine(strPassword);
                
                if (writeToFile) 
                {
                    // The file name is the last argument; the result is appended after a newline
                    // rather than replacing the file's contents.
                    fileName = args[len - 1];
                    File.AppendAllText(fileName, string.Format("{0}{1}",Environment.NewLine ,strPassword));
                }
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: PwdUtil  [/e | /d] password [fileName]");
            Console.WriteLine("/e : Encrypts the password. ");
            Console.WriteLine("/d : Decrypts the encrypted password. If unspecified, default is encryption");
            Console.WriteLine("password : The actual password to be encrypted/decrypted");
            Console.WriteLine("fileName : (Optional) output file name, to which the encrypted (or decrypted) password will be written to");
        }
	}
}
