/*
 * Gives out one shared Category object per name through the static OnlyOneCache instance. It holds
 * them by weak reference, so a Category that no one uses can be collected and is then reloaded
 * from its file on the next request. Clear empties the cache and deletes the files that match the
 * category remove path.
 */
using System.Collections;
using System;
using System.IO;

namespace MagSiteLib
{
	//****************************************
	//	CategoryManager
	//****************************************
	public class CategoryManager
	{
		public Category GetCategory( string categoryName )
		{
			lock(this)
			{
				WeakReference wr = (WeakReference)cache[categoryName];
				if( wr != null )
				{
					Category category = (Category)wr.Target;
					if( category != null )
					{
						return category;
					}
				}
				Category c = new Category(categoryName);
				cache[categoryName] = new WeakReference(c);
				return c;
			}
		}

		public void Clear()
		{
			lock(this)
			{
				cache.Clear();
				// The remove path is split into a directory and a file-name pattern for
				// Directory.GetFiles, so wildcards in the file part select several files.
				foreach( string fileName in Directory.GetFiles(Path.GetDirectoryName(FileLayout.GetCategoryRemovePath()),Path.GetFileName(FileLayout.GetCategoryRemovePath())) )
				{
					File.Delete(fileName);
				}
			}
		}

		private Hashtable	cache = new Hashtable();

		public static CategoryManager OnlyOneCache = new CategoryManager();
	}
}
