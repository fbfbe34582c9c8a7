/*
 * Makes width-scaled copies of an attached picture in a resize cache, rotates images about their
 * centre, and turns JPEG files upright from an orientation property. Resized copies keep the
 * aspect ratio and every property item of the source that the runtime accepts. They are encoded in
 * the format chosen from the file name.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Linq;

namespace MagSiteLib
{
	public class ResizeManager
	{
		//原稿寸法120以上ありでリストに表示するといらいらする、120ぐらいにしろって思う
		//Google Feedは原稿原寸はなくて600pxの横幅の画像ってだけサポートしている
		//300は、子どもが最近はまった動画でちっちゃく映し出されてたから
		//750は、隅田川フォートが 750 まであったから。
		//3:2のサイズだと含まれなかったりすると判断して、こうした感じ。
		//さすがにこれだけあれば後は必要ないと思いこんでいるｗ
		public static int[] GetResizeWidths() { return new int[] {120,300,600,750,1000}; }

		/// <summary>
		/// The height scales in integer arithmetic, so 4000x3000 at width 600 gives 600x450. The
		/// cache file is always rewritten. The picture is encoded into memory first, and only the
		/// stream's Length bytes of its buffer are written.
		/// </summary>
		public static string GetResizedPictureFullPath(ItemID itemID,string filename,int width)
		{
			string orgPath = FileLayout.GetAttachedFileName(itemID,filename);
			string path = FileLayout.GetResizeCacheFileName(itemID,width,filename);

			using (Image image = Image.FromFile(orgPath)) {
				int resizedHeight = image.Height * width / image.Width;
				using (Bitmap resizedImage = new Bitmap(width,resizedHeight)) {
					foreach(int id in image.PropertyIdList) {
						// Mono's libgdiplus refuses some properties (those of every PNG among
						// them); such a property is left out and the picture is still resized.
						try {
							resizedImage.SetPropertyItem(image.GetPropertyItem(id));
						} catch (System.NotSupportedException) {
						}
					}
					using (Graphics g = Graphics.FromImage(resizedImage)) {
						g.InterpolationMode = InterpolationMode.HighQualityBicubic;
						g.DrawImage(image,new System.Drawing.Rectangle(0,0,resizedImage.Width,resizedImage.Height));
						g.Flush();
						using (MemoryStream ms = new MemoryStream()) {
							resizedImage.Save(ms,FileExtentionManager.FileNameToImageFormat(filename));
							using (FileStream fs = SafeFileStream.CreateFileStream(path,System.IO.FileMode.Create,System.IO.FileAccess.Write,System.IO.FileShare.None)) {
								fs.Write(ms.GetBuffer(),0,(int)ms.Length);
							}
						}
					}
				}
			}
			return path;
		}

		/// <summary>
		/// Only widths strictly below limitWidth are made, so a limit of 700 yields 120, 300 and
		/// 600.
		/// </summary>
		public static void GenerateResizedPictures(ItemID itemID,string filename,int limitWidth)
		{
			foreach(int width in GetResizeWidths()) {
				if (width < limitWidth) {
					GetResizedPictureFullPath(itemID,filename,width);
				}
			}
		}

		//画像の回転
		public static System.Drawing.Image RotateImage(System.Drawing.Image img, float rotationAngle) 
		{ 
			 //空の Bitmap クラスを作成する。 
			Bitmap bmp = new Bitmap(img.Width, img.Height); 

			//Bitmap クラスの Graphics クラスを作成する。 
			Graphics gra = Graphics.FromImage(bmp); 

			 //描く位置を回転の中心にする。 
			gra.TranslateTransform(bmp.Width / 2f, bmp.Height / 2f); 

			 //指定された角度だけ回転する。 
			gra.RotateTransform(rotationAngle); 

			 //回転元の位置に移動する。 
			gra.TranslateTransform(-(float)bmp.Width / 2, -(float)bmp.Height / 2); 

			// The canvas keeps the source size. For angles that are not multiples of 180, the
			// picture's corners are cut off and uncovered areas stay blank.
			gra.InterpolationMode = InterpolationMode.HighQualityBicubic;

			//bmp に描く。 
			gra.DrawImage(img, new System.Drawing.Point(0, 0));

			 //Graphics クラスを破棄する。 
			gra.Dispose();

			 //回転した image を返す。 
			return bmp; 
		}

		public static void FixOrientation(string fullpath)
		{
			// Loading from a copy of the bytes keeps the bitmap off the file that it later
			// overwrites.
			byte[] jpegContent = File.ReadAllBytes(fullpath);
			using (Bitmap bmp = new Bitmap(new MemoryStream(jpegContent))) {
				RotateFlipType r = RotateFlipType.RotateNoneFlipNone;
				// Values 3, 6 and 8 select a 180, 90 or 270 degree turn, and other values leave
				// the pixels as they are. Whenever the property exists, its value is set to 1 and
				// the file is saved again as JPEG, so a second run finds nothing to turn.
				PropertyItem p = bmp.PropertyItems.FirstOrDefault(c=>c.Id==0x0112);
				if (p != null) {
					switch(p.Value[0]) {
					case 3:
						r = RotateFlipType.Rotate180FlipNone;
						break;
					case 6:
						r = RotateFlipType.Rotate90FlipNone;
						break;
					case 8:
						r = RotateFlipType.Rotate270FlipNone;
						break;
					}
					bmp.RotateFlip(r);
					p.Value[0] = 0x01;
					bmp.SetPropertyItem(p);
					bmp.Save(fullpath,ImageFormat.Jpeg);
				}
			}

		}
	}
}
