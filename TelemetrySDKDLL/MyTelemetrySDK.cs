/*
 * Builds a telemetry item event from a struct of four ANSI strings, logs it through the telemetry
 * SDK, and echoes the struct's fields to the console. The static constructor hooks assembly
 * resolution, so dependencies the runtime cannot find are loaded from the application base
 * directory. ToDictionary supplies the ItemData payload that SendLogItemEvent attaches to the
 * event.
 */
using Evritra.Udc.TelemetrySdk;
using Evritra.Udc.TelemetrySdk.datasets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TelemetrySDKDLL
{
    public class MyTelemetrySDK
    {
        // 静态构造函数
        static MyTelemetrySDK()
        {
            // 订阅 AppDomain 的 AssemblyResolve 事件
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        // 处理 AssemblyResolve 事件
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // 根据加载的 DLL 文件名构建完整的路径
            string assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, new AssemblyName(args.Name).Name + ".dll");

            // 如果 DLL 存在，手动加载
            if (File.Exists(assemblyPath))
            {
                return Assembly.LoadFrom(assemblyPath);
            }
            // Returning null tells the runtime this handler could not supply the assembly, and the
            // load fails as usual.
            return null;
        }

        /// <summary>
        /// Id, Trigger, Parent and Name are always empty strings and Version is fixed; only
        /// Category, Type and ContextData come from the struct.
        /// </summary>
        public static Dictionary<string, object> ToDictionary(SItemData item) { 
            Dictionary<string, object> dictionary = new Dictionary<string, object>() {
                    { "Id", "" },
                    { "Version", "2.0" },
                    { "Category", item.strCategory },
                    { "Trigger", "" },
                    { "Type", item.strType },
                    { "Parent", "" },
                    { "Name", "" },
                    { "ContextData", item.strContextData }
                };
            return dictionary;
        }

        public static void SendLogItemEvent(SItemData item)
        {
            // Source and the three context IDs get fresh GUIDs on every call, while DatasetId and
            // ItemId stay constant across calls.
            Evritra.Udc.TelemetrySdk.datasets.ItemEvent itemEvent = new ItemEvent()
            {
                //公共字段
                Source = Guid.NewGuid(),
                DatasetId = Guid.Parse("C924C81B-8BD3-450C-BCE5-0AFBC2FF59D8"),
                SourceComponent = item.strSourceComponent,
                SchemaVer = "2.2",
                DeviceContextId = Guid.NewGuid(),
                DatasetContextId = Guid.NewGuid(),

                //DataSet Event专属字段
                DatasetName = "GenericAppUsage",
                //ItemEvent专属字段
                ItemId = Guid.Parse("01A670CE-3832-4966-9B1F-7346D957A81E"),
                ItemName = "AppUsageEvent",
                ItemContextId = Guid.NewGuid(),//生成新的guid
                ItemTime = DateTime.Now,
                ItemData = ToDictionary(item),
            };

            EventDataLogging.NewEventDataLogging().LogItemEvent(ref itemEvent);

            Console.WriteLine("-------------------------TelemetrySDKDLL----------------------------");
            Console.WriteLine(item.strSourceComponent);
            Console.WriteLine(item.strType);
            Console.WriteLine(item.strCategory);
            Console.WriteLine(item.strContextData);
            Console.WriteLine("--------------------------------------------------------------------");
        }
    }

    /// <summary>
    /// Sequential layout with LPStr fields lets a native caller pass the four strings as char
    /// pointers in exactly this field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SItemData
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string strSourceComponent;
        [MarshalAs(UnmanagedType.LPStr)]
        public string strType;
        [MarshalAs(UnmanagedType.LPStr)]
        public string strContextData;
        [MarshalAs(UnmanagedType.LPStr)]
        public string strCategory;
    }
}
