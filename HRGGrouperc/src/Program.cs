/*
 * Runs the batch grouper from the command line and turns the outcome into an exit code. Main first
 * loads the plugins and the logic names they offer from the Plugins and PluginData folders beside
 * the executable. It then parses the switches and checks that the required values were given. If
 * those checks pass, it configures the BatchProcessor in a fixed order (input, record definition,
 * output, logic) and runs it. Processor events are printed by the static handlers, and the last
 * progress event is kept in lastargs for a final check. The PluginManager is disposed on every
 * exit path, and GetUsage builds the help text from the loaded logic names.
 */
using GrouperBatchApi;
using GrouperCSharpAPI;
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;

namespace HRGGrouperc
{
    /// <summary>
    /// What DoWork hands to BatchProcessor.Process.
    /// </summary>
    public class BatchJob
    {
        public PluginManager pm;
        public PluginManager.PluginElement pe;
        public CancellationToken ct;
        public BatchGrouperConfig config;
        /// <summary>
        /// The processor whose Process runs, and the other fields are passed to its four-argument
        /// overload.
        /// </summary>
        public BatchProcessor bp;
    }

    public class Program
    {
        /// <summary>
        /// Holds the most recent progress event so Main can tell, once processing ends, whether any
        /// records were reported; it stays null if no progress event was raised.
        /// </summary>
        static BatchGrouperProgressArgs lastargs = null;
		/// <summary>
		/// Set only by the -v switch, and it gates progress and timer output; errors print
		/// regardless.
		/// </summary>
		static bool verbose = false;
        /// <summary>
        /// Takes an object so it can be passed as a thread or callback argument; a non-BatchJob
        /// argument throws InvalidCastException on the cast, and a null one throws when bp is read.
        /// </summary>
        public static void DoWork(object data)
        {
            BatchJob job = (BatchJob)data;
            job.bp.Process (job.pm, job.pe, job.config, job.ct);
        }

        /// <summary>
        /// Exit codes: 0 success, 1 unknown switch, 2 bare parameter, 3 to 5 blank record
        /// definition, input or output file, 6 unknown logic, 7 processing failed (or the plugins
        /// could not be loaded), 8 to 11 logic, output, record definition or input file rejected.
        /// </summary>
        public static int Main(string[] args)
        {		
			List<string> allowedlogic = new List<string>();
            int result = 0;
            bool failed = false;
			string recorddefinitionfilename = "";
			string inputfilename = "";
			string outputfilename = "";
			string logic = "";
			bool inputhasheader = false;
			bool outputheader = true;
			bool runhelp=false;
			int index = 0;
			
			//Check for cultureinfo
			System.Globalization.CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentCulture;
			// Other cultures only produce a warning, and processing carries on.
			if (ci.Name != "en-GB")
			{
				Console.WriteLine ("{0}: Detected non-UK settings {1}.",DateTime.Now, ci.Name);				
			}
			Console.WriteLine ("{0}: Release version {1}.",DateTime.Now, Settings1.Default.Application_PackageVersion );
			
			string exe = Assembly.GetExecutingAssembly().Location;
			Console.WriteLine ("AssemblyLocation:"+exe+":");
			
			string startuppath = Application.StartupPath;
			Console.WriteLine ("StartupPath:"+startuppath+":");

			//Check for memory
			try {
				// Reads the Windows "Available MBytes" counter; any failure here, such as a
				// missing counter, is only logged and does not stop the run.
				PerformanceCounter freememory = new PerformanceCounter ("Memory", "Available MBytes");
				float available;

				available = freememory.NextValue ();
				Console.WriteLine ("{0}: Free Memory {1}MB",DateTime.Now, available);
				// Below 1000 MB free the program only warns, for example 800 prints the advice and
				// continues.
				if (available < 1000) {
					Console.WriteLine ("{0}: Please free up some memory or problems may arise.",DateTime.Now);
				}
			
			}
			catch (Exception) {
				Console.WriteLine ("{0}: Issue detecting RAM usage.",DateTime.Now);
			}
			
			string workingdir = Path.GetDirectoryName(exe);
			string pluginfolder = workingdir + Path.DirectorySeparatorChar + "Plugins";	
			string plugindatafolder = workingdir + Path.DirectorySeparatorChar + "PluginData";
			BatchProcessor bp = new BatchProcessor();
            // Create an instance of plugin manager  
            PluginManager pm = new PluginManager();
			// This block has its own handler because the try/finally further down does not cover
			// plugin loading.
			try
			{														
	            // Load the plugins and logics previously compiled.
	            if (pm.Initialise(pluginfolder, plugindatafolder))
	            {
					bp.setPluginManager(pm, plugindatafolder);
					allowedlogic=bp.getLogic();
	            }
	            else
	            {
	                Console.WriteLine (DateTime.Now + ": " + (string.IsNullOrEmpty(pm.LastError) ? "" : pm.LastError));
					// A failed plugin load ends in the usage text and exits with 7 (processing
					// failed), unless a switch error sets its own code.
					result = 7;
					runhelp=true;
	            }
			}
			catch
			{
				//Exiting
				if (pm!=null)
				{
					pm.Dispose();
					pm=null;
				}
				// Rethrows after disposing, so a load exception escapes Main rather than becoming
				// an exit code.
				throw;
			}
			
			try
			{
				//Check for Parameters

				for(;index<args.Length;index++)
				{
					bool handled=false;
					string a=args[index];
					string al=a;
					if (al.StartsWith("/")||al.StartsWith ("-")) {
                        // Drops the leading "/" or "-" and lowercases, so "/I" and "-i" match
                        // alike, while the value itself is taken from the original argument with
                        // its case kept.
                        al = al.Substring(1).ToLower();
						if (al.StartsWith("i"))
						{
							handled=true;
							if (al=="i")
							{
								// A value switch that ends the argument list leaves its value
								// blank, which the blank checks below later report.
								if ((++index)<args.Length)
								{
									inputfilename=args[index];				
								}
							}
							else
							{
								// The attached form takes everything after the two-character
								// switch, so "-iC:\data.csv" gives "C:\data.csv".
								inputfilename=args[index].Substring(2);
							}
						}
						if (al.StartsWith("o"))
						{
							handled=true;
							if (al=="o")
							{
								if ((++index)<args.Length)
								{
									outputfilename=args[index];				
								}
							}
							else
							{
								outputfilename=args[index].Substring(2);
							}
						}
						if (al.StartsWith("d"))
						{
							handled=true;
							if (al=="d")
							{
								if ((++index)<args.Length)
								{
									recorddefinitionfilename=args[index];				
								}
							}
							else
							{
								recorddefinitionfilename=args[index].Substring(2);
							}
						}
						if (al.StartsWith("l"))
						{
							handled=true;
							if (al=="l")
							{
								if ((++index)<args.Length)
								{
									logic=args[index];				
								}
							}
							else
							{
								logic=args[index].Substring(2);
							}
							
							// Uppercased so that the comparison with allowedlogic and the value
							// given to setLogic do not depend on how the user typed it.
							logic=logic.ToUpper();
						}
						if (al.StartsWith("h"))
						{
							if (al=="h")
							{
								handled=true;
								inputhasheader=true;
							}
						}
						if (al.StartsWith("t"))
						{
							if (al=="t")
							{
								handled=true;
								outputheader=false;
							}
						}
						if (al.StartsWith("v"))
						{
							if (al=="v")
							{
								verbose=true;
								handled=true;
							}
						}
                        if (al == "?")
                        {                            
                            handled = true;
                            failed = true;
                            runhelp = true;
                        }

                        // A switch that matches a letter only in an unsupported form, such as
                        // "-hx", also lands here.
                        if (!handled)
                        {
                            System.Console.WriteLine ("{1}: Error: Unknown switch ({0}) encountered.",args[index],DateTime.Now);
                            result = 1;
                            failed=true;
                        }
					}
					else
					{
						System.Console.WriteLine("{1}: Error: Unknown parameter ({0}) encountered.",args[index],DateTime.Now);
                        result = 2;
						failed=true;
					}
				}
				// Returns before the blank checks, so "-?" alone exits with 0 once the plugins load.
				if (runhelp)
				{
					Usage(allowedlogic);
					return result;
				}
				if (!failed){
					// These checks run one after another and each overwrites result, so when both
					// input and output are blank the code is 5.
					if (recorddefinitionfilename.Length==0){
                        System.Console.WriteLine ("{0}: Error: <RecordDefinition FileFile> is blank",DateTime.Now);
                        result = 3;
						failed = true;
					}
					if (inputfilename.Length==0){
                        System.Console.WriteLine ("{0}: Error: <Input File> is blank",DateTime.Now);
                        result = 4;
						failed = true;
					}
					if (outputfilename.Length==0){
                        System.Console.WriteLine ("{0}: Error: <Output File> is blank",DateTime.Now);
                        result = 5;
						failed = true;
					}
					// A blank logic skips this check and goes to setLogic unchanged.
					if (!String.IsNullOrEmpty(logic))
					{
						bool unknownLogic=true;
						foreach(string l in allowedlogic)
						{
							if (l==logic)
							{
								unknownLogic=false;
								break;
							}
						}
						if (unknownLogic)
						{
							System.Console.WriteLine ("{1}: Error: Unknown grouping logic parameter ({0}) encountered.",(logic.Length==0 ? "blank" : logic),DateTime.Now);
                            result = 6;
							failed=true;
						}
					}
				}
				if (failed)
				{
					Usage(allowedlogic);					
				}
				else if (result==0)
				{

					// Handlers are attached before any setter runs, so events raised while
					// configuring also reach the console.
					bp.ErrorEvent += Error;
					bp.TimerEvent += Timed;
					bp.ProgressEvent += Progress;

					bp.InitialiseErrorHandlers();
					// Each step runs only if the one before it succeeded, and the first failure
					// decides the code: input 11, record definition 10, output 9, logic 8.
					bool inputfilevalid=bp.setInputFile(inputfilename,inputhasheader);
					if (inputfilevalid)
					{
						bool rdfvalid=bp.setRecordDefinitionFile(recorddefinitionfilename);
						if (rdfvalid)
						{
							bool outputvalid=bp.setOutputFile(outputfilename,outputheader);
							if (outputvalid)
							{
								bool logicvalid=bp.setLogic(logic);
                                if (logicvalid)
                                {
                                    bp.setPackageVerison(Settings1.Default.Application_PackageVersion);
                                    bp.SetConsoleBehaviour();
                                    if (!bp.Process())
                                        result = 7;
                                }
                                else
                                {
                                  System.Console.WriteLine ("{0}: Failed to set logic to: {1}",DateTime.Now, logic);
                                  result=8;
                                }

							}
							else
							{
								System.Console.WriteLine ("{1}: Failed to set output file to: {0}",outputfilename,DateTime.Now);	
                                result = 9;

							}
						}
						else
						{
							System.Console.WriteLine ("{1}: Failed to set rdf file to: {0}",recorddefinitionfilename,DateTime.Now);
                            result = 10;
						}
					}
					else
					{
						System.Console.WriteLine ("{1}: Failed to set input file to: {0}",inputfilename,DateTime.Now);
                        result = 11;
					}
					// Printed even after a configuration failure, since no processing ran to raise
					// a progress event.
					if (lastargs==null || lastargs.Total <= 0) {
						System.Console.WriteLine ("{0}: No records processed",DateTime.Now);
					}
				}
				if (result!=0)
				{
					System.Console.WriteLine ("{0}: Processing failed.",DateTime.Now);
				}

			}
			finally
			{
				// Runs on every path out of the try, including the early return after the usage
				// text.
				if (pm!=null)
				{
					pm.Dispose();
					pm=null;
				}
			}
            return result;
		}
        static void Error(object sender, BatchGrouperErrorArgs e)
		{			
			Console.WriteLine ("{0}: {1}",e.EventTime,e.Message);
		}
		static void Progress(object  sender, BatchGrouperProgressArgs e)
		{	
			if (verbose){
                string s = "{0}: {4} records:{1} total:{2} errors:{3} Percent:{5}";
                // Argument {4} is the job name, which appears second in the text, and the
                // percentage is floored, so 42.7 prints as 42.
                Console.WriteLine(s, e.EventTime, e.Processed, e.Total, e.Errors, e.JobName, Math.Floor(e.ProcessedPercentage));
			}
			lastargs = e;
		}
		
		static void Timed(object  sender, BatchGrouperTimerArgs e)
		{	
			if (verbose){
				Console.WriteLine ("{0}: {1} Elapsed time {2:c}",e.EventTime,e.Message,e.EventDuration);
			}
		}
		
		public static List<string> GetUsage(List<string> allowedlogic)
		{
			List<string> output = new List<string>();
			// The first line gives the switch syntax; the logic line below lists whatever the
			// plugins offered.
			output.Add("HRGGrouperc.exe –i <Input File> -o <Output File> -d <RecordDefinition File> -l <Grouping Logic> [-h] [-t] [-v] [-?]");
			output.Add("Command line parameters:");
			output.Add("-i The path and filename of the input file.");
			output.Add("-o The path and filename of the output file.");
			output.Add("-d The path and filename of the record definition file.");
			System.Text.StringBuilder l=new System.Text.StringBuilder();		
			l.Append ("-l The grouping logic. The available values are: ");		
			// Names are joined with commas and no spaces, so ["A","B"] gives "A,B"; an empty list
			// leaves the line ending at "are: ".
			for (int i=0;i<allowedlogic.Count;i++)
			{
				if (i>0)
				{
					l.Append(",");
				}
				l.Append (allowedlogic[i]);
			}		
			output.Add(l.ToString());
			output.Add("-h Where present, indicates that the input file has a header row (field names).");
			output.Add("   Omit this parameter where the first row in the file is a data row.");
			output.Add("-t Where present, stops generation of field names in the top row of the outputfile. ");
			output.Add("   If this parameter is omitted then each of the output files will contain a header row.");
			output.Add("-v Adds verbose output to display progress for longer running batches.");
			output.Add("-? Where present, directs the Grouper to list the available command line parameters to the hrg.log file");			
			output.Add("Where there are spaces in paths or filenames for parameter values, the parameter value must be enclosed within double-quote characters.");
			return output;
		}
		/// <summary>
		/// Prints each line of GetUsage to the console in order.
		/// </summary>
		static void Usage(List<string> logics)
		{
			List<string> lines=GetUsage(logics);
			foreach(string line in lines)
			{
				Console.WriteLine (line);							
			}
		}
    }
}
