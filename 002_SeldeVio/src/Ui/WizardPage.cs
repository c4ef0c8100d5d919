/*
 * Names the wizard's five pages, in declared order from File to Result.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace SeldeVio.Ui
{
    internal enum WizardPage { File, Password, Destination, Progress, Result }
}
