using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ProcessFile
{
    // Implments a multithreaded processor where there is a set of N threads
    //  each takes a line from the input file and proceeds to call the given action,
    //  trapping exceptions for errors.
    // The error record will contain the entire line from the input file.
    // Shows progress every X lines.
    //  (default to 25)
    public class MultiThreadedProcessor
    {
        public int LineCountToReportUpdate = 25;  // how often to show progress and reset queue

        public int ThreadCount = 1;              // number of threads concurrently active which will all process lines

        public string InputFilename = "";        // file with input lines which are processed (columns separated by semicollon)

        public bool ShowProcessingUpdates = true; // Do we want to show progress?


        // Calls the defined action with all lines from the input file
        // While the function is running it might update the console out,
        // If the action throws an exception during processing the action, 
        // the line will be added to the error list
        public void Process(Action<string> processLine)
        {
            // Workers add to this concurrently, so the error list is printed in no particular
            // order.
            ConcurrentBag<string> errorLines = new ConcurrentBag<string>();

            int processedCount = 0;

            int totalCount = 0;

            // count lines
            string nextLine = "";
            // This first pass only counts lines, for the percentage. Comment and blank lines are
            // skipped, so they are not counted.
            while ((nextLine = ReadNext(null)) != null)
            {
                totalCount++; // increment counter
            }   // while


            // rest to first line
            RestartAt(0);

            // Show progress
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            int lineCount = 0;
            int errorCount = 0;

            // The reading loop below fills this queue and the worker threads drain it.
            ConcurrentQueue<string> queue = new ConcurrentQueue<string>();

            // Start a number of worker threads
            ThreadStart threadStart = delegate
            {
                string localLine = null;
                try
                {
                    while (true) // loop until withdraw back from this method
                    {

                        // wait with a limited timeout for when no more work is available
                        int i = 0;
                        // A worker gives up after five empty dequeues with four one-second sleeps
                        // between them. If no line arrives for about four seconds, the thread ends
                        // and no new one is started.
                        while (queue.TryDequeue(out localLine) == false)
                        {
                            i++;
                            if (i > 4) // leave after some idle time
                            {
                                return;
                            }
                            Thread.Sleep(1000);
                            continue;
                        }
                        try
                        {
                            // process line, this is the call to the external process which might be .Net or something else
                            processLine(localLine);

                            // show progress
                            if (ShowProcessingUpdates) Console.Write("-");
                        }
                        catch (Exception)
                        {
                            // Only the input line is kept. The exception itself is dropped.
                            errorLines.Add(localLine);
                        }
                        finally
                        {
                            // increment counter that don't deal with the queue
                            Interlocked.Increment(ref processedCount);
                        }
                    }
                }
                catch (Exception e)
                {
                    var msg = e.Message;
                    Console.WriteLine("Catastrophic error on thread  msg={0}", msg);
                    // Rethrowing leaves the exception unhandled on this thread, which by default
                    // ends the process.
                    throw;
                }
            };  // anon method

            // create pool of tread which will look in the queue to get work and do that work as much as possible on their own
            for (int i = 0; i < ThreadCount; i++)
            {
                Thread thread = new Thread(threadStart);
                // A background thread does not keep the process alive after Process returns.
                thread.IsBackground = true;
                thread.Start();
            }

            // Loop through input file which will run as fast as possible, so all lines are read in first
            while ((nextLine = ReadNext(null)) != null)
            {
                lineCount++;
                queue.Enqueue(nextLine); // add line so it can be processed by thread
                // This counts lines taken from the queue, including ones still being worked on.
                // For example, 10 enqueued with 3 waiting gives 7.
                int processed = lineCount - queue.Count;
                errorCount = errorLines.Count;

                // print progress every N lines if there is actual processing
                if (lineCount % LineCountToReportUpdate == 0 && processed > 0)
                {
                    // Example: 50 of 200 done after 10000 ms gives 25%, 200 ms per line, and 150
                    // left × 200 = 30000 ms, about 30 s.
                    double percent = ((processed) * 100d) / totalCount;
                    double time = (stopwatch.Elapsed.TotalMilliseconds / processed);
                    int remaining = totalCount - processed;
                    double timeLeft = time * remaining;
                    // The milliseconds are cut to whole seconds, and TimeSpan carries seconds over
                    // 59 into minutes, hours and days.
                    var timeSpan = new TimeSpan(0, 0, 0, ((int)timeLeft) / 1000);

                    if (ShowProcessingUpdates)
                    {
                        Console.WriteLine();
                        Console.Write("{0}/{1} {2:##0.###}%", processed, totalCount, percent);
                        Console.WriteLine(" time per: {0:0}ms error={1}", time, errorCount);
                        Console.WriteLine("Total time: {0:hh\\:mm\\:ss}", stopwatch.Elapsed);
                        Console.WriteLine("Time remaining (D:HH:MM): {0:0}:{1:00}:{2:00}", timeSpan.Days, timeSpan.Hours, timeSpan.Minutes);
                        Console.WriteLine(" estimated finish time {0:T}", DateTime.Now.Add(timeSpan));

                    }
                }
                else
                {
                    if (ShowProcessingUpdates) Console.Write(".");
                }

                Console.Out.FlushAsync();

                // make sure queue is not overloaded with memory
                while(queue.Count > LineCountToReportUpdate * 2)
                {
                    Thread.Sleep(1000);
                }

            }   // while not eof input file

            // wait for completion
            while (queue.Count > 0 || processedCount < lineCount)
            {
                Thread.Sleep(100);
            }
            stopwatch.Stop();

            // print out error summary
            Console.WriteLine("");
            Console.WriteLine("Total time: {0:hh\\:mm\\:ss}", stopwatch.Elapsed);
            Console.WriteLine("Total requests: {0}", lineCount);
            Console.WriteLine("Total successes: {0}", lineCount - errorLines.Count);
            Console.WriteLine("Total errors: {0}", errorLines.Count);
            Console.WriteLine(" time per: {0:0}ms", (stopwatch.Elapsed.TotalMilliseconds / lineCount));
            if (errorLines.Count > 0)
            {
                Console.WriteLine("Errors received when updating these {0} lines", errorLines.Count);
                foreach (var line in errorLines)
                {
                    Console.WriteLine(" " + line);
                }   // for each
            }   // if errors
        }   // process


        // reads one line from the file
        // Skips comments return null on eof
        private StreamReader file = null;
        /// <summary>
        /// With a label, lines are skipped until one starts with "label:" or "#label:". It throws
        /// if none is found. Without a label, it returns the next line that is neither blank nor
        /// starting with "#", or null at end of file.
        /// </summary>
        private string ReadNext(string commentLabel)
        {
            // The reader is opened on first use and reused by both passes.
            if (file == null) file = new StreamReader(InputFilename);
            string line = file.ReadLine();

            // are we looking for a specific comment sequence?
            // if yes then burn lines until we find that matching label
            // when found return that string with the label removed from the front
            if (line != null && !string.IsNullOrEmpty(commentLabel))
            {
                while(!line.StartsWith("#" + commentLabel + ":") && !line.StartsWith(commentLabel + ":"))
                {
                    line = file.ReadLine();
                    if (line == null)
                    {
                        throw new Exception("commentLabel: " + commentLabel + " was never found");
                    }
                }
                return line.Substring(commentLabel.Length + 1 + 1).Trim(); // strip off comment label
            }

            // keep trying until we find a non empty line
            while (line != null && (line.StartsWith("#") || string.IsNullOrWhiteSpace(line)))
            {
                line = file.ReadLine();
                if (line == null) break;
            }
            return line;
        }   // ReadNext

        // Restart reading the input at a point known to be the start of a line
        private void RestartAt(int startAt)
        {
            file.BaseStream.Seek(startAt, SeekOrigin.Begin);
            // StreamReader reads ahead. Without discarding its buffer, old lines would be returned
            // after the seek. startAt is a byte offset.
            file.DiscardBufferedData();
        }


    }
}
