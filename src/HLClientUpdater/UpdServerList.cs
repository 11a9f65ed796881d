/*
 * Keeps one process-wide ordered list of update server URLs. GetList hands out a copy, so callers
 * can iterate it while MoveToLast pushes a URL to the end, which changes the order that later runs
 * try.
 */
using System.Collections.Generic;
using UpdaterClassLibrary.Updates;
using UpdaterClassLibrary.Helpers;
using UpdaterClassLibrary.Extensions;
using HLClientUpdater.Translation;

namespace HLClientUpdater
{
	public static class UpdServerList
	{
		#region Content

		private static LinkedList<string> Servers = new LinkedList<string>();
		public static void AddServer(string Url)
		{
			Servers.AddLast(Url);
		}

		public static LinkedList<string> GetList()
		{
			return new LinkedList<string>(Servers);
		}

		public static void MoveToLast(string Url)
		{
			LinkedListNode<string> node = Servers.Find(Url);
			if (node != null)
			{
				Servers.Remove(node);
				Servers.AddLast(node);
			}
		}

		public static void ClearList()
		{
			Servers.Clear();
		}
		#endregion
	}
}
