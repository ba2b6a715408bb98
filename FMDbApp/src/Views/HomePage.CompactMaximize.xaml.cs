using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Input;
using Microsoft.Maui.Dispatching;
using FMDbApp.ViewModels;
using FMDbApp.Services;
using FMDbApp.Helpers;
using FMDbApp.Huddle.DB;
using FMDbApp.Huddle;
using FMDbApp.Dialogs;
using FMDbApp.Helpers;
using FMDataModel;
using GameFiles.FMDB;
using GameFiles;
using CareerQuery.CareerDb;
using static FMDbApp.Huddle.DB.HuddleDb;
using static Microsoft.Maui.ApplicationModel.Permissions;
using Application = Microsoft.Maui.Controls.Application;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.DependencyInjection;
using Radzen;
using QRCoder;
using System.Threading.Channels;
using DuckDB.NET.Data;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Devices;
using Microsoft.Maui;
using FMDbApp.SaveExport;
using FMDbApp.Install;
using FMDbApp.Updates;
using GameFiles.FMDB;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Text;

namespace FMDbApp.Views;

public partial class HomePage : ContentPage
{
    private async void OnCompactMaximize(object? sender, TappedEventArgs e)
    {
#if MACCATALYST
		FMDBApp.WindowSupport? ws = FMDBApp.WindowSupport.Instance;
		if (ws != null)
			await ws.MaximizeToDefaultAsync();
#endif
    }
}
