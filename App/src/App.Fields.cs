/*
 * Holds the instance state that the other parts of the partial App class share: the window and
 * home view, the recovery runner and session, two dispatcher timers, busy and mode flags,
 * cancellation sources, filter settings, and the temperature labels with their process handle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AlleZa {
 public sealed partial class App {
  Window window;
  RecoveryRunner runner;
  RecoverySession session;
  DispatcherTimer timer;
  bool refreshing, catalogBusy, exporting;
  System.Threading.Tasks.Task catalogRead;
  bool selectionDirty, batchSelection;
  int ticks;
  System.Threading.CancellationTokenSource exportCancellation, inspectionCancellation;
  string lastSavedFolder;
  DateTime started;
  bool hideDuplicates, syncingCategories, closeAfterInspection;
  double minimumMiB;
  bool restartingForUpdate;
  Button homeUpdates;
  string folderFilter;
  bool buildingFolders, browsing;
  Catalog treeCatalog;
  Border home;
  TextBlock cpuTemperature, gpuTemperature, cpuSensor, gpuSensor, sensorTime;
  DispatcherTimer temperatureTimer;
  bool temperatureBusy;
  /// <summary>
  /// Unlike its neighbours, this flag is volatile, so each read sees the latest write made on any
  /// thread.
  /// </summary>
  volatile bool temperatureClosed;
  Process temperatureProcess;
 }
}
