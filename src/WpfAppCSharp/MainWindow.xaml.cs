/*
 * Converts a batch of MP4 files into a 4096x4096 frame layout with the ffmpeg.exe in the Resources
 * folder, writing each result beside its source with a _YT suffix. The user picks files, which
 * pile up in videoFileList, chooses a layout and clicks Convert. A batch thread then takes the
 * files in turn: it runs one ffmpeg pass whose progress lines give the total frame count, then the
 * conversion run, and joins each worker thread before going on. Both runs report through
 * redirected output events that parse frame numbers. The shared per-file, frame and total fields
 * are written on worker threads and shown on the UI thread through the Dispatcher, and Dispose
 * tears down the processes and threads after each file and on close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace WpfAppCSharp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Per-file state that the batch thread sets before each file. The ffmpeg threads read it
        /// when building their arguments, and the UI updates read it for their labels.
        /// </summary>
        string videoFileName;
        string videoFilePath;
        List<String> videoFileList = new List<String>();
        string videoFile;

        /// <summary>
        /// Position of the file in progress, counting from 1 once the batch loop starts; it is
        /// divided by the list count for the overall progress bar.
        /// </summary>
        int currentVideoNumber = 0;
        /// <summary>
        /// Both use int.MaxValue to mean not yet known, the same value getFrameNumber returns when
        /// a line has no frame. The batch resets both to it before each file.
        /// </summary>
        int currentFrameNumber = int.MaxValue;
        int TotalFc = int.MaxValue;

        /// <summary>
        /// The batch thread creates both processes anew for each file. ffmpegFC counts frames and
        /// ffmpeg converts, and Dispose kills whichever of them is still running.
        /// </summary>
        Process ffmpeg;
        Process ffmpegFC;
        Thread ffmpegCount;
        Thread ffmpegBatchRequest;
        Thread ffmpegConvert;

        /// <summary>
        /// Set by the radio buttons and read each time ConvertVideo builds a file's ffmpeg
        /// arguments.
        /// </summary>
        bool mirrorOutput = false;

        public MainWindow()
        {
            InitializeComponent();
            // The conversion controls stay disabled until files are chosen; Open_Video_Click and
            // videoInputChanged enable them.
            ConvertText.Text = "Conversion Status";
            ConvertText.IsEnabled = false;
            RadioNonMirrored.IsEnabled = false;
            RadioMirrored.IsEnabled = false;
        }

        ~MainWindow()
        {
            Dispose();
        }

        private void Open_Video_Click(object sender, RoutedEventArgs e)
        {
            StatusBox.Text = "Add Mp4 File";

            OpenFileDialog iFileDialog = new OpenFileDialog();
            iFileDialog.Filter = "All Videos Files | *.mp4";
            iFileDialog.Multiselect = true;
            iFileDialog.Title = "Vexo Video Browser";
            iFileDialog.ShowDialog();

            // FileName stays empty when the dialog is cancelled, so a cancel adds nothing and
            // leaves the controls as they were.
            if (iFileDialog.FileName != "")
            { 
                foreach (string file in iFileDialog.FileNames)
                {
                    // Files are appended, so picks from separate openings of the dialog form one
                    // batch, and a file picked twice is converted twice.
                    videoFileList.Add(file);
                }

                // From here on Open Video is enabled again only when the batch meets a missing
                // file.
                OpenVideo.IsEnabled = false;
                // Setting this text raises videoInputChanged, which enables the same controls
                // again because the text contains .mp4.
                OpenVideoText.Text = "Selected : " + stringArrtoString(iFileDialog.FileNames);
                ConvertText.Text = "Convert " + stringArrtoString(iFileDialog.FileNames);
                StatusBox.Text = "File(s) " + stringArrtoString(iFileDialog.FileNames) + " added";
                Convert.IsEnabled = true;
                ConvertText.IsEnabled = true;
                RadioNonMirrored.IsEnabled = true;
                RadioMirrored.IsEnabled = true;
            } 
        }
        /// <summary>
        /// Joins bare file names with ", " and puts no separator after the last one. For C:\a\x.mp4
        /// and C:\b\y.mp4 it returns "x.mp4, y.mp4"; an empty array gives "".
        /// </summary>
        private string stringArrtoString(string[] fileNames)
        {
            string outfilenames = "";
            int j = 0;
            foreach(string file in fileNames)
            {
                j++;
                outfilenames += Path.GetFileName(file);
                if(j < fileNames.Length)
                    outfilenames += ", ";
            }
            return outfilenames;
        }

        private void videoInputChanged(object sender, TextChangedEventArgs args)
        {
            if (OpenVideoText.Text.Contains(".mp4"))
            {
                RadioNonMirrored.IsEnabled = true;
                RadioMirrored.IsEnabled = true;
                Convert.IsEnabled = true;
                ConvertText.IsEnabled = true;
            }
        }

        /// <summary>
        /// The radios are locked first, so mirrorOutput stays fixed for the whole batch. The batch
        /// then runs on its own thread, so its waits on ffmpeg leave the UI responsive.
        /// </summary>
        private void Convert_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
                {
                    RadioNonMirrored.IsEnabled = false;
                    RadioMirrored.IsEnabled = false;
                }));
            ThreadStart childref = new ThreadStart(delegate ()
            {
                currentVideoNumber = 0;
                // Walks a copy, since Open Video is enabled again after a missing file and may
                // add to the list.
                foreach (string file in videoFileList.ToArray())
                {
                    currentVideoNumber++;
                    currentFrameNumber = int.MaxValue;
                    TotalFc = int.MaxValue;

                    ffmpegFC = new Process();
                    ffmpeg = new Process();

                    videoFile = file;
                    videoFileName = Path.GetFileName(videoFile);
                    videoFilePath = Path.GetDirectoryName(videoFile);

                    // A missing file only reports the problem and re-enables Open Video; the loop
                    // goes on with the next file.
                    if (!File.Exists(videoFile))
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            StatusBox.Text = "File does not exist";
                            Convert.IsEnabled = false;
                            OpenVideo.IsEnabled = true;
                        }));
                        Dispose();
                    }
                    else
                    {
                        // The count must finish before conversion starts, so the progress handler
                        // can show a total; this thread blocks on the join to make sure of that.
                        totalFrameCount();

                        if (ffmpegCount.IsAlive)
                        {
                            ffmpegCount.Join();
                        }

                        // Conversion runs on a further thread, and the join keeps this loop from
                        // replacing the shared ffmpeg process while it runs.
                        ConvertVideo();

                        if (ffmpegConvert != null && ffmpegConvert.IsAlive)
                        {
                            ffmpegConvert.Join();
                        }

                        // Releases this file's processes before the next pass of the loop replaces
                        // them.
                        Dispose();
                    }
                }
                // Reached after the loop over every file, whether each one converted or was
                // missing.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    AddMetadata.IsEnabled = true;
                    AddMetadata.Content = "Add Metadata to Converted File(s)";
                    AddMetadata.FontWeight.ToOpenTypeWeight();
                }));
            });
            ffmpegBatchRequest = new Thread(childref);
            ffmpegBatchRequest.Start();


        }
        /// <summary>
        /// Starts the external metadata tool without waiting for it, then closes the window.
        /// Closing raises DataWindow_Closing and its cleanup. The label names videoFile, which is
        /// the last file the batch handled.
        /// </summary>
        private void AddMetadata_Click(object sender, RoutedEventArgs e)
        {
            Process spatialAudio = new Process();
            spatialAudio.StartInfo.FileName = "Resources\\SpatialMediaMetadataInjector.exe";
            AddMetadata.Content = "Opening External Metatdata Tool";
            spatialAudio.Start();
            AddMetadata.Content = "Added MetaData to " + Path.GetFileNameWithoutExtension(videoFile) + "_YT.mp4";
            AddMetadata.IsEnabled = false;
            Close();
        }
        /// <summary>
        /// Kills and releases both ffmpeg processes, then stops the worker threads. Errors from a
        /// process that was never started are caught and written to the console, so this can run
        /// before, between or after conversions.
        /// </summary>
        private void Dispose()
        {
            try
            {
                if (!ffmpeg.HasExited)
                {
                    ffmpeg.Kill();
                }
                ffmpeg.Dispose();
                ffmpeg.Close();
            }
            catch (Exception except)
            {
                System.Console.WriteLine("Processes Haven't Started Yet : " + except.Data);
            }
            try
            {
                if (!ffmpegFC.HasExited)
                {
                    ffmpegFC.Kill();
                }
                ffmpegFC.Dispose();
                ffmpegFC.Close();
            }
            catch (Exception )
            {
                System.Console.WriteLine("Processes Haven't Started Yet");
            }



            // The threads are stopped after their processes, so the threads' WaitForExit calls are
            // no longer waiting on a live ffmpeg.
            if (ffmpegConvert != null && ffmpegConvert.IsAlive)
            {
                ffmpegConvert.Abort();
            }
            if (ffmpegCount != null && ffmpegCount.IsAlive)
            {
                ffmpegCount.Abort();
            }
        }
        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            // Stops the batch first, so it starts no ffmpeg for the next file.
            if (ffmpegBatchRequest != null && ffmpegBatchRequest.IsAlive)
            {
                ffmpegBatchRequest.Abort();
            }
            Dispose();
        }
        private void ConvertVideo()
        {
            ThreadStart childref = new ThreadStart(delegate ()
            {
                // Both output streams feed one handler, since ffmpeg writes its progress lines to
                // standard error.
                ffmpeg.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                ffmpeg.EnableRaisingEvents = true;
                ffmpeg.OutputDataReceived += new DataReceivedEventHandler(process_ffmpegConvertData);
                ffmpeg.ErrorDataReceived += new DataReceivedEventHandler(process_ffmpegConvertData);
                ffmpeg.StartInfo.CreateNoWindow = true;
                ffmpeg.StartInfo.FileName = "Resources\\ffmpeg.exe";
                // Default layout: the input is opened twice. Its left half, scaled to 2048x2048,
                // goes at x=1024, y=0 of a black 4096x4096 canvas, and its right half goes at
                // x=1024, y=2048. With shortest=1 the output ends with the shortest input.
                if (!mirrorOutput)
                {
                    string s0_input = "-y -loglevel info  -i \"" + videoFile + "\" -i \"" + videoFile + "\" ";
                    string s0_filter = " -filter_complex ";
                    string s0_filter_complex = "\"color=s=4096x4096:c=black [base]; [0:v]crop=iw/2:ih:0:0, scale=2048:2048 [Left]; [1:v]crop=iw/2:ih:iw/2:0, scale=2048:2048[Right]; [base][Left] overlay=shortest=1:x=1*4096/4:y=0 [tmp1]; [tmp1][Right]overlay=shortest=1:x=1*4096/4:y=4096/2\"";
                    // The output sits in the source folder with _YT before the extension;
                    // C:\v\clip.mp4 becomes C:\v\clip_YT.mp4, and -y overwrites an existing one.
                    // Audio is copied without re-encoding.
                    string s0_outfile = " -codec:a copy \"" + videoFilePath + "\\" + Path.GetFileNameWithoutExtension(videoFile) + "_YT.mp4\"";

                    ffmpeg.StartInfo.Arguments = s0_input + s0_filter + s0_filter_complex + s0_outfile;
                }
                else
                {

                    // Mirrored layout: eight copies of the input, each cut to a quarter of its
                    // width and scaled to 1024x2048. The top row takes quarters 1, 0, 1, 0 of the
                    // left half at x=0, 1024, 2048 and 3072, and the bottom row takes quarters 3,
                    // 2, 3, 2 at y=2048.
                    string s_input = "-y -loglevel info  -i \"" + videoFile + "\" -i \"" + videoFile + "\" -i \"" + videoFile + "\" -i \"" + videoFile + "\" -i \"" + videoFile + "\" -i \"" + videoFile + "\" -i \"" + videoFile + "\" -i \"" + videoFile + "\"   ";
                    string s_filter = " -filter_complex ";
                    string s_filter_complex = "\"color=s=4096x4096:c=black [base]; [0:v]crop=iw/4:ih:1*iw/4:0, scale=1024:2048 [LeftRight1];[1:v]crop=iw/4:ih:0*iw/4:0, scale=1024:2048 [LeftLeft1];[2:v]crop=iw/4:ih:1*iw/4:0, scale=1024:2048 [LeftRight2];[3:v]crop=iw/4:ih:0*iw/4:0, scale=1024:2048 [LeftLeft2];[4:v]crop=iw/4:ih:3*iw/4:0, scale=1024:2048 [RightRight1];[5:v]crop=iw/4:ih:2*iw/4:0, scale=1024:2048 [RightLeft1];[6:v]crop=iw/4:ih:3*iw/4:0, scale=1024:2048 [RightRight2];[7:v]crop=iw/4:ih:2*iw/4:0, scale=1024:2048 [RightLeft2];[base][LeftRight1] overlay=shortest=1:x=0*4096/4:y=0 [topLeftLeft];[topLeftLeft][LeftLeft1] overlay=shortest=1:x=1*4096/4:y=0 [topLeft];[topLeft][LeftRight2] overlay=shortest=1:x=2*4096/4:y=0 [topRight];[topRight][LeftLeft2] overlay=shortest=1:x=3*4096/4:y=0 [top];[top][RightRight1] overlay=shortest=1:x=0*4096/4:y=4096/2 [bottomLeftLeft];[bottomLeftLeft][RightLeft1] overlay=shortest=1:x=1*4096/4:y=4096/2 [bottomLeft];[bottomLeft][RightRight2] overlay=shortest=1:x=2*4096/4:y=4096/2 [bottomRight];[bottomRight][RightLeft2] overlay=shortest=1:x=3*4096/4:y=4096/2\"";
                    string s_outfile = " -codec:a copy \"" + videoFilePath + "\\" + Path.GetFileNameWithoutExtension(videoFile) + "_YT.mp4\"";

                    ffmpeg.StartInfo.Arguments = s_input + s_filter + s_filter_complex + s_outfile;
                }


                // Redirecting the streams requires UseShellExecute to be false, and the
                // Begin...ReadLine calls are what start the asynchronous reads that raise the data
                // events.
                ffmpeg.StartInfo.UseShellExecute = false;
                ffmpeg.StartInfo.RedirectStandardError = true;
                ffmpeg.StartInfo.RedirectStandardOutput = true;
                ffmpeg.Start();

                ffmpeg.BeginErrorReadLine();
                ffmpeg.BeginOutputReadLine();
                this.Dispatcher.Invoke(new Action(() => {
                    ConvertText.Text = "Converting " + videoFileName;
                    Convert.IsEnabled = false;
                }));
                // Blocks only this worker thread until ffmpeg ends, so the batch's join returns
                // after the file is written.
                ffmpeg.WaitForExit();
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Fills the file bar and sets the batch bar to the share of files done; after
                    // file 1 of 4 it shows 25.
                    FProgBar.Value = 100;
                    VProgBar.Value = 100 * ((float)currentVideoNumber / videoFileList.Count);
                    ConvertText.Text = "Converted " + videoFileName;
                    Convert.IsEnabled = false;
                }));

            });
            ffmpegConvert = new Thread(childref);
            ffmpegConvert.Start();
        }


        /// <summary>
        /// Process output events arrive on a background thread, so the parsing and the UI updates
        /// are marshalled to the UI thread. Lines without a frame number leave currentFrameNumber
        /// as it was.
        /// </summary>
        private void process_ffmpegConvertData(object sendingProcess, DataReceivedEventArgs outLine)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    StatusBox.Text = outLine.Data;
                    int frame = getFrameNumber(outLine.Data);
                    
                    if (frame != int.MaxValue)
                    {
                        currentFrameNumber = frame;
                    }
                    // Once a frame has been read, shows it without a total when the total is
                    // unknown or already reached, so the bars never get a ratio above 100.
                    if (currentFrameNumber != int.MaxValue && (TotalFc == int.MaxValue || currentFrameNumber >= TotalFc))
                    {
                        ConvertText.Text = "Video " + currentVideoNumber + " / " + videoFileList.Count + "; Processing frame " + currentFrameNumber;
                    }
                    else if (currentFrameNumber != int.MaxValue)
                    {
                        ConvertText.Text = "Video " + currentVideoNumber + " / " + videoFileList.Count + "; Processing frame " + currentFrameNumber + " / " + TotalFc;
                        // Worked example: frame 500 of 1000 while on video 2 of 2 gives a file bar
                        // of 50 and a batch bar of 50 / 2 + 100 * (1 / 2) = 75.
                        FProgBar.Value = 100f * currentFrameNumber / TotalFc;
                        VProgBar.Value = FProgBar.Value / videoFileList.Count + 100f * ((currentVideoNumber - 1f) / videoFileList.Count);
                    } else
                    {
                        // No frame has been parsed yet for this file, so only the video position
                        // is shown.
                        ConvertText.Text = "Processing Video " + currentVideoNumber + " / " + videoFileList.Count + "; Might take a couple of minutes";
                    }
                }));
            }
            catch (Exception except)
            {
                // An exception raised while updating the UI stops the current ffmpeg processes and
                // threads through Dispose.
                Dispose();
                System.Console.WriteLine("Exception Caught : " + except);
            }
        }
        /// <summary>
        /// Runs ffmpeg with stream copy into the null muxer, which reads every packet without
        /// writing an output file. process_FC keeps the frame number from each progress line, so
        /// the last one gives the file's total.
        /// </summary>
        private void totalFrameCount()
        {
            ThreadStart childref = new ThreadStart(delegate ()
            {
                ffmpegFC.EnableRaisingEvents = true;
                ffmpegFC.ErrorDataReceived += new DataReceivedEventHandler(process_FC);
                ffmpegFC.OutputDataReceived += new DataReceivedEventHandler(process_FC);
                ffmpegFC.StartInfo.CreateNoWindow = true;
                ffmpegFC.StartInfo.FileName = "Resources\\ffmpeg.exe";
                ffmpegFC.StartInfo.Arguments = " -i \"" + videoFile + "\" -codec copy -f null /dev/null";
                ffmpegFC.StartInfo.UseShellExecute = false;
                ffmpegFC.StartInfo.RedirectStandardError = true;
                ffmpegFC.StartInfo.RedirectStandardOutput = true;
                ffmpegFC.Start();

                ffmpegFC.BeginErrorReadLine();
                ffmpegFC.BeginOutputReadLine();
                ffmpegFC.WaitForExit();
            });
            ffmpegCount = new Thread(childref);
            ffmpegCount.Start();
        }

        /// <summary>
        /// Each parsed line overwrites the previous value, so TotalFc ends holding the last frame
        /// number reported. It is written directly on the output thread, without the Dispatcher.
        /// </summary>
        private void process_FC(object sendingProcess, DataReceivedEventArgs outLine)
        {
            int frame = getFrameNumber(outLine.Data);
            if (frame != int.MaxValue)
            { 
                TotalFc = frame;
            }
        }

        /// <summary>
        /// Returns int.MaxValue for null input, for lines without "frame= ... fps" and for text
        /// that does not parse as an integer; callers test for that value.
        /// </summary>
        private int getFrameNumber(string frameData)
        {
            int frame = int.MaxValue;
            if (frameData != null)
            {
                // Matches from "frame=" to the last " fps" on a progress line. For "frame= 1234
                // fps=30" the match is "frame= 1234 fps", index1 = 5 and index2 = 12, so the
                // substring is " 1234 ", which TryParse accepts with its padding spaces.
                Match m = Regex.Match(frameData, @"frame=.* fps");
                if (m != null)
                {
                    if (m.Success)
                    {
                        // The first "=" is always the one in "frame=", because the match starts
                        // there.
                        int index1 = m.Value.IndexOf("=");
                        int index2 = m.Value.IndexOf("fps");
                        if (index1 * index2 != -1)
                        {
                            // Starts right after "=", since ffmpeg pads the number with spaces
                            // only below five digits, as in "frame=12000 fps".
                            string str = m.Value.Substring(index1 + 1, index2 - index1 - 1);
                            // If TryParse fails, frame keeps int.MaxValue, so the line counts as
                            // carrying no frame.
                            int value = 0;
                            if (int.TryParse(str, out value))
                            {
                                frame = value;
                            }
                        }
                    }
                }
            }
            return frame;
        }

        /// <summary>
        /// Passes a web address to Process.Start, which opens it with the system's default handler.
        /// </summary>
        private void Web_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.quanedor.example");
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.youtube.com");
        }

        /// <summary>
        /// The radios are disabled once Convert is clicked, so these handlers can only change the
        /// mode before a batch starts.
        /// </summary>
        private void RadioNonMirrored_Checked(object sender, RoutedEventArgs e)
        {
            mirrorOutput = false;
        }

        private void RadioMirrored_Checked(object sender, RoutedEventArgs e)
        {
            mirrorOutput = true;
        }
    }
}
