/*
 * Converts a material described in JSON into a u3m material and returns it as a JSON string.
 * Convert reads and deserializes the input and copies the name and description. It then fills the
 * front and back sides in the same order: normal, diffuse (as base color) and specular. For each
 * texture map, ResolveImagePath checks the image path against the JSON file's folder, and
 * ConvertImage makes a .jpg version beside the source. That .jpg is copied into a textures
 * subfolder of the export folder, which is where the u3m image path points. The PopulateTexture
 * extensions build similar texture entries from plain values.
 */
using System;
using System.IO;
using System.Linq;
using u3m;
using Cyrivia.Core.Domain.Storage;
using Cyrivia.Core.FileProcessor;
using Image = u3m.Image;

namespace Cyrivia.Core.FileProcessor.Converters.BWMaterialJson
{
	public static class BwMaterial2u3m
	{
		/// <summary>
		/// Reads the JSON at materialJsonPath and returns the serialized u3m material. Along the
		/// way it may write converted .jpg files beside the source images, and it copies each used
		/// texture into u3maFullPath\textures, so u3maFullPath is used as a folder, not a file
		/// name. Sections whose data is absent in the input are left unset.
		/// </summary>
		public static string Convert(string materialJsonPath, string u3maFullPath)
		{
			// Folder of the JSON file; image paths in the JSON are resolved relative to it, and
			// converted jpgs are written here as well.
			string folder = Path.GetDirectoryName(materialJsonPath);
			string exportFolder = u3maFullPath;

			// Front and Back are created up front so every section below can assign into them
			// directly; a side with no data stays an empty Visualisation.
			U3mMaterial convertedMaterial = new U3mMaterial()
			{
				Material = new u3m.Material()
				{
					Front = new Visualisation(),
					Back = new Visualisation()
				}
			};

			// Lese material.json von BW
			using var materialJsonReader = new StreamReader(materialJsonPath);
			var materialJsonContent = materialJsonReader.ReadToEnd();
			// The nested Front, Back, Normal, Diffuse and Specular members of the result may be
			// null, which is why the sections below test them with null-conditional access before
			// use.
			var bwMaterial = Newtonsoft.Json.JsonConvert.DeserializeObject<global::BWMaterialJson.MaterialJson>(materialJsonContent);

			// Übernehme die trivialen Metadaten
			convertedMaterial.Material.Name = bwMaterial.Name;
			// A missing description becomes an empty string, while Name is copied as is, null
			// included.
			convertedMaterial.Material.Description = bwMaterial.Description ?? string.Empty;
			// A fresh GUID wrapped in braces, so converting the same input twice yields two
			// different ids.
			convertedMaterial.Material.Id = "{" + Guid.NewGuid().ToString() + "}";

			// Konvertiere die Metadaten

			#region Konvertiere Front

			#region Normal

			if (!string.IsNullOrEmpty(bwMaterial.Front?.Normal?.TextureMap?.ImagePath))
			{
				// CreateDirectory does nothing when the folder already exists, so each texture
				// section can call it on its own before copying.
				Directory.CreateDirectory(Path.Combine(exportFolder, "textures"));
				var imgPath = bwMaterial.Front.Normal.TextureMap.ImagePath;
				// The converted jpg is written into the source folder under the image's base name;
				// for a source that is already .jpg, ConvertImage skips conversion and returns the
				// original file.
				var convertedFile = ConvertImage(ResolveImagePath(folder, imgPath), 0, Path.Combine(folder, Path.GetFileNameWithoutExtension(imgPath) + ".jpg"));


				// The copy overwrites, so maps that share an image (front and back, say) share one
				// copy, and two maps with the same base name (e.g. "a.png" and "a.tif") keep the last.
				File.Copy(convertedFile.FullFilePath,
					Path.Combine(exportFolder, "textures",  Path.GetFileNameWithoutExtension(imgPath) + ".jpg"), true);

				// Depth becomes the constant next to the normal texture; Dpi and rotation fall
				// back to 0 when absent, the size comes from the crop rectangle, and the u3m path
				// uses a backslash after textures on every platform.
				convertedMaterial.Material.Front.Normal = new TextureAndNumber()
				{
					Constant = bwMaterial.Front.Normal.Depth,
					Texture = new TextureAndNumberTexture()
					{
						Factor = 1,
						Image = new Image()
						{
							Dpi = bwMaterial.Front.Normal.TextureMap.Dpi.GetValueOrDefault(),
							Height = bwMaterial.Front.Normal.TextureMap.Crop.Height,
							Width = bwMaterial.Front.Normal.TextureMap.Crop.Width,
							Repeat = new Repeat()
							{
								Mode = RepeatMode.Repeat,
								Rotation = bwMaterial.Front.Normal.TextureMap.RotationAngle.GetValueOrDefault(),
							},
							Path = "textures\\" + Path.GetFileName(convertedFile.FileName)
						}
					}
				};
			}
			else
			{
				// Without a texture, a constant-only normal is written just for depth above 0; a
				// missing side or normal makes the lifted comparison false, so in that case, as
				// with depth 0, Normal stays unset.
				if (bwMaterial.Front?.Normal?.Depth > 0)
					convertedMaterial.Material.Front.Normal = new TextureAndNumber
					{
						Constant = bwMaterial.Front?.Normal?.Depth ?? default(double)
					};
			}

			#endregion

			#region Diffuse

			// Texture and color are collected separately because either may exist without the
			// other, and both feed the single Basecolor entry below.
			TextureAndColorTexture frontDiffTexture = null;
			ColorRgb frontDiffColor = null;

			if (!string.IsNullOrEmpty(bwMaterial.Front?.Diffuse?.TextureMap?.ImagePath))
			{
				Directory.CreateDirectory(Path.Combine(exportFolder, "textures"));
				var imgPath = bwMaterial.Front.Diffuse.TextureMap.ImagePath;
				var convertedFile = ConvertImage(ResolveImagePath(folder, imgPath), 0, Path.Combine(folder, Path.GetFileNameWithoutExtension(imgPath) + ".jpg"));


				File.Copy(convertedFile.FullFilePath,
					Path.Combine(exportFolder, "textures",  Path.GetFileNameWithoutExtension(imgPath) + ".jpg"), true);

				// A Normal or missing blend mode maps to Multiply; any other mode is matched to a
				// TextureMode member by its name through Enum.Parse, which throws
				// ArgumentException if no member has that name.
				TextureMode texMode = TextureMode.Multiply;
				if (bwMaterial.Front?.Diffuse?.BlendMode != null && bwMaterial.Front.Diffuse.BlendMode != global::BWMaterialJson.DiffuseBlendMode.Normal)
				{
					texMode = (TextureMode)Enum.Parse(typeof(TextureMode), bwMaterial.Front?.Diffuse?.BlendMode.ToString());
				}

				// Factor starts as white (1, 1, 1), so the texture is used unchanged unless a
				// diffuse color replaces it below.
				frontDiffTexture = new TextureAndColorTexture()
				{
					Factor = new ColorRgb()
					{
						R = 1,
						G = 1,
						B = 1
					},
					Image = new Image()
					{
						Dpi = bwMaterial.Front.Diffuse.TextureMap.Dpi.GetValueOrDefault(),
						Height = bwMaterial.Front.Diffuse.TextureMap.Crop.Height,
						Width = bwMaterial.Front.Diffuse.TextureMap.Crop.Width,
						Repeat = new Repeat()
						{
							Mode = RepeatMode.Repeat,
							Rotation = bwMaterial.Front.Diffuse.TextureMap.RotationAngle.GetValueOrDefault(),
						},
						Path = "textures\\" + Path.GetFileName(convertedFile.FileName)
					},
					Mode = texMode
				};
			}

			if (bwMaterial.Front?.Diffuse?.Color != null)
			{
				frontDiffColor = new ColorRgb
				{
					R = bwMaterial.Front?.Diffuse?.Color.R ?? default(double),
					G = bwMaterial.Front?.Diffuse?.Color.G ?? default(double),
					B = bwMaterial.Front?.Diffuse?.Color.B ?? default(double),
				};

				// With both a texture and a color, the same ColorRgb object becomes the texture
				// factor and the constant. For example, color (0.5, 0.2, 0.1) with a texture gives
				// Factor = Constant = (0.5, 0.2, 0.1), while a texture alone keeps Factor (1, 1,
				// 1) and Constant null.
				if (frontDiffTexture != null)
					frontDiffTexture.Factor = frontDiffColor;
			}

			// Basecolor is assigned only when a texture or a color was found; otherwise the side
			// keeps no base color at all.
			if (frontDiffTexture != null || frontDiffColor != null)
			{
				convertedMaterial.Material.Front.Basecolor = new TextureAndColor()
				{
					Constant = frontDiffColor,
					Texture = frontDiffTexture
				};
			}

			#endregion

			#region Specular

			TextureAndNumberTexture frontSpecTxkValue = null; // (Texture)
			ColorRgb frontSpecTxkTint = null; // (Constant)

			if (!string.IsNullOrEmpty(bwMaterial.Front?.Specular?.TextureMap?.ImagePath))
			{
				Directory.CreateDirectory(Path.Combine(exportFolder, "textures"));

				var imgPath = bwMaterial.Front.Specular.TextureMap.ImagePath;
				var convertedFile = ConvertImage(ResolveImagePath(folder, imgPath), 0, Path.Combine(folder, Path.GetFileNameWithoutExtension(imgPath) + ".jpg"));


				File.Copy(convertedFile.FullFilePath,
					Path.Combine(exportFolder, "textures",  Path.GetFileNameWithoutExtension(imgPath) + ".jpg"), true);

				// The specular map becomes the texture of a texture-only SpecularValue; no
				// constant value is set alongside it.
				frontSpecTxkValue = new TextureAndNumberTexture()
				{
					Image = new Image()
					{
						Dpi = bwMaterial.Front.Specular.TextureMap.Dpi.GetValueOrDefault(),
						Height = bwMaterial.Front.Specular.TextureMap.Crop.Height,
						Width = bwMaterial.Front.Specular.TextureMap.Crop.Width,
						Repeat = new Repeat()
						{
							Mode = RepeatMode.Repeat,
							Rotation = bwMaterial.Front.Specular.TextureMap.RotationAngle.GetValueOrDefault(),
						},
						Path = "textures\\" + Path.GetFileName(convertedFile.FileName)
					}
				};
			}

			if (bwMaterial.Front?.Specular?.Color != null)
			{
				frontSpecTxkTint = new ColorRgb
				{
					R = bwMaterial.Front?.Specular?.Color.R ?? default(double),
					G = bwMaterial.Front?.Specular?.Color.G ?? default(double),
					B = bwMaterial.Front?.Specular?.Color.B ?? default(double),
				};
			}


			if (frontSpecTxkValue != null)
			{
				convertedMaterial.Material.Front.SpecularValue = new TextureAndNumber()
				{
					Texture = frontSpecTxkValue
				};
			}

			if (frontSpecTxkTint != null)
			{
				convertedMaterial.Material.Front.SpecularTint = new TextureAndNumber();
			}

			#endregion

			#endregion

			#region Konvertiere Back


			#region Normal

			// The back side runs the same steps as the front, reading bwMaterial.Back and writing
			// into the same export textures folder.
			if (!string.IsNullOrEmpty(bwMaterial.Back?.Normal?.TextureMap?.ImagePath))
			{
				Directory.CreateDirectory(Path.Combine(exportFolder, "textures"));
				var imgPath = bwMaterial.Back.Normal.TextureMap.ImagePath;
				var convertedFile = ConvertImage(ResolveImagePath(folder, imgPath), 0, Path.Combine(folder, Path.GetFileNameWithoutExtension(imgPath) + ".jpg"));

				File.Copy(convertedFile.FullFilePath,
					Path.Combine(exportFolder, "textures",  Path.GetFileNameWithoutExtension(imgPath) + ".jpg"), true);

				convertedMaterial.Material.Back.Normal = new TextureAndNumber()
				{
					Constant = bwMaterial.Back.Normal.Depth,
					Texture = new TextureAndNumberTexture()
					{
						Image = new Image()
						{
							Dpi = bwMaterial.Back.Normal.TextureMap.Dpi.GetValueOrDefault(),
							Height = bwMaterial.Back.Normal.TextureMap.Crop.Height,
							Width = bwMaterial.Back.Normal.TextureMap.Crop.Width,
							Repeat = new Repeat()
							{
								Mode = RepeatMode.Repeat,
								Rotation = bwMaterial.Back.Normal.TextureMap.RotationAngle.GetValueOrDefault(),
							},
							Path = "textures\\" + Path.GetFileName(convertedFile.FileName)
						}
					}
				};
			}
			else
			{
				if (bwMaterial.Back?.Normal?.Depth > 0)
					convertedMaterial.Material.Back.Normal = new TextureAndNumber
					{
						Constant = bwMaterial.Back?.Normal?.Depth ?? default(double)
					};
			}

			#endregion

			#region Diffuse

			TextureAndColorTexture backDiffTexture = null;
			ColorRgb backDiffColor = null;

			if (!string.IsNullOrEmpty(bwMaterial.Back?.Diffuse?.TextureMap?.ImagePath))
			{
				Directory.CreateDirectory(Path.Combine(exportFolder, "textures"));
				var imgPath = bwMaterial.Back.Diffuse.TextureMap.ImagePath;
				var convertedFile = ConvertImage(ResolveImagePath(folder, imgPath), 0, Path.Combine(folder, Path.GetFileNameWithoutExtension(imgPath) + ".jpg"));

				File.Copy(convertedFile.FullFilePath,
					Path.Combine(exportFolder, "textures",  Path.GetFileNameWithoutExtension(imgPath) + ".jpg"), true);

				TextureMode texMode = TextureMode.Multiply;
				if (bwMaterial.Back?.Diffuse?.BlendMode != null && bwMaterial.Back.Diffuse.BlendMode != global::BWMaterialJson.DiffuseBlendMode.Normal)
				{
					texMode = (TextureMode)Enum.Parse(typeof(TextureMode), bwMaterial.Back?.Diffuse?.BlendMode.ToString());
				}

				// As on the front, the white factor is replaced by the back diffuse color when one
				// is present.
				backDiffTexture = new TextureAndColorTexture()
				{
					Factor = new ColorRgb()
					{
						R = 1,
						G = 1,
						B = 1
					},
					Image = new Image()
					{
						Dpi = bwMaterial.Back.Diffuse.TextureMap.Dpi.GetValueOrDefault(),
						Height = bwMaterial.Back.Diffuse.TextureMap.Crop.Height,
						Width = bwMaterial.Back.Diffuse.TextureMap.Crop.Width,
						Repeat = new Repeat()
						{
							Mode = RepeatMode.Repeat,
							Rotation = bwMaterial.Back.Diffuse.TextureMap.RotationAngle.GetValueOrDefault(),
						},
						Path = "textures\\" + Path.GetFileName(convertedFile.FileName)
					},
					Mode = texMode
				};
			}

			if (bwMaterial.Back?.Diffuse?.Color != null)
			{
				backDiffColor = new ColorRgb
				{
					R = bwMaterial.Back?.Diffuse?.Color.R ?? default(double),
					G = bwMaterial.Back?.Diffuse?.Color.G ?? default(double),
					B = bwMaterial.Back?.Diffuse?.Color.B ?? default(double),
				};

				if (backDiffTexture != null)
					backDiffTexture.Factor = backDiffColor;
			}

			if (backDiffTexture != null || backDiffColor != null)
			{
				convertedMaterial.Material.Back.Basecolor = new TextureAndColor()
				{
					Constant = backDiffColor,
					Texture = backDiffTexture
				};
			}

			#endregion

			#region Specular

			TextureAndNumberTexture backSpecTxkValue = null; // (Texture)
			ColorRgb backSpecTxkTint = null; // (Constant)

			if (!string.IsNullOrEmpty(bwMaterial.Back?.Specular?.TextureMap?.ImagePath))
			{
				Directory.CreateDirectory(Path.Combine(exportFolder, "textures"));
				var imgPath = bwMaterial.Back.Specular.TextureMap.ImagePath;
				var convertedFile = ConvertImage(ResolveImagePath(folder, imgPath), 0, Path.Combine(folder, Path.GetFileNameWithoutExtension(imgPath) + ".jpg"));


				File.Copy(convertedFile.FullFilePath,
					Path.Combine(exportFolder, "textures",  Path.GetFileNameWithoutExtension(imgPath) + ".jpg"), true);

				backSpecTxkValue = new TextureAndNumberTexture()
				{
					Factor = 1,
					Image = new Image()
					{
						Dpi = bwMaterial.Back.Specular.TextureMap.Dpi.GetValueOrDefault(),
						Height = bwMaterial.Back.Specular.TextureMap.Crop.Height,
						Width = bwMaterial.Back.Specular.TextureMap.Crop.Width,
						Repeat = new Repeat()
						{
							Mode = RepeatMode.Repeat,
							Rotation = bwMaterial.Back.Specular.TextureMap.RotationAngle.GetValueOrDefault(),
						},
						Path = "textures\\" + Path.GetFileName(convertedFile.FileName)
					}
				};
			}

			if (bwMaterial.Back?.Specular?.Color != null)
			{
				backSpecTxkTint = new ColorRgb
				{
					R = bwMaterial.Back?.Specular?.Color.R ?? default(double),
					G = bwMaterial.Back?.Specular?.Color.G ?? default(double),
					B = bwMaterial.Back?.Specular?.Color.B ?? default(double),
				};
			}

			if (backSpecTxkValue != null)
			{
				convertedMaterial.Material.Back.SpecularValue = new TextureAndNumber()
				{
					Texture = backSpecTxkValue
				};
			}

			if (backSpecTxkTint != null)
			{
				convertedMaterial.Material.Back.SpecularTint = new TextureAndNumber();
			}

			#endregion

			#endregion
			// Serialization runs only after both sides are filled; the texture copies have already
			// been written by this point and remain even if this call fails.
			return u3m.Serialize.ToJson(convertedMaterial);

		}

		/// <summary>
		/// Extension that replaces any existing Texture on a TextureAndColor with one built from
		/// plain values. The path is reduced to its base name plus .jpg under textures, the same
		/// name Convert gives its copies; for example, wood.png in any folder becomes
		/// textures\wood.jpg. The factor is white and Repeat is left null.
		/// </summary>
		public static void PopulateTexture(this u3m.TextureAndColor self, string path, double width, double height, double dpi, TextureMode mode = TextureMode.Multiply)
		{
			self.Texture = new TextureAndColorTexture()
			{
				Mode = mode,
				Factor = new ColorRgb()
				{
					R = 1,
					G = 1,
					B = 1
				},
				Image = new Image()
				{
					Path = "textures\\" + Path.GetFileNameWithoutExtension(path) + ".jpg",
					Width = width,
					Height = height,
					Dpi = dpi,
					Repeat = null
				}
			};
		}

		/// <summary>
		/// Number-texture counterpart with the same path rule and sizes, using a factor of 1.
		/// </summary>
		public static void PopulateTexture(this u3m.TextureAndNumber self, string path, double width, double height, double dpi, TextureMode mode = TextureMode.Multiply)
		{
			self.Texture = new TextureAndNumberTexture()
			{
				Factor = 1,
				Image = new Image()
				{
					Path = "textures\\" + Path.GetFileNameWithoutExtension(path) + ".jpg",
					Width = width,
					Height = height,
					Dpi = dpi,
					Repeat = null
				}
			};
		}

		/// <summary>
		/// Rejects image paths that lead outside the JSON file's folder. The path is resolved
		/// against the absolute base folder (the current directory when folder is empty) and then
		/// expressed relative to it. For example, base /m with ../x.png gives a relative path
		/// starting with .. and the platform separator, so it throws, while sub/a.png passes. An
		/// absolute imgPath resolves to itself and passes only if it lies under the base, and a
		/// relative result that is still rooted, such as one on another drive, is rejected too.
		/// </summary>
		private static string ResolveImagePath(string folder, string imgPath)
		{
			var combined = Path.Combine(folder, imgPath);
			var baseFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
			var relative = Path.GetRelativePath(baseFolder, Path.GetFullPath(Path.Combine(baseFolder, imgPath)));
			if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
				throw new InvalidDataException("Image path lies outside the material folder: " + imgPath);
			// The caller gets the plain Path.Combine result rather than the normalized full path
			// used for the check.
			return combined;
		}

		/// <summary>
		/// Returns a descriptor of a jpg version of the image. Files without a .jpg extension go
		/// through Processor, with the source split into folder and name and the target taken from
		/// convertedFileName. The first converted file is returned with fileIndex set, or null when
		/// none is produced. The extension test is ordinal and case-sensitive, so a.JPG also goes
		/// through Processor.
		/// </summary>
		private static FileSourceConverted ConvertImage(string imgPath, int fileIndex, string convertedFileName)
		{
			if (Path.GetExtension(imgPath) != ".jpg")
			{
				var fileSource = new FileSource
				{
					Id = Guid.NewGuid(),
					FileSourcePath = Path.GetDirectoryName(imgPath),
					FileSourceName = Path.GetFileName(imgPath),
					FileTargetPath = Path.GetDirectoryName(convertedFileName),
					FileTargetName = Path.GetFileName(convertedFileName),
				};

				var processor = new Processor(fileSource);

				// The null-conditional chain turns a missing result or an empty list into null
				// instead of throwing.
				var convertedFile = processor?.Convert()?.FilesConverted?.FirstOrDefault();
				if(convertedFile != null)
				{
					convertedFile.FileIndex = fileIndex;
					return convertedFile;
				}
				return null;

			}
			// The file is already a .jpg: nothing is converted, convertedFileName is not used, and
			// the descriptor points at the original file.
			return new FileSourceConverted()
			{
				Id = Guid.NewGuid(),
				FileIndex = fileIndex,
				FileName = Path.GetFileName(imgPath),
				FilePath = Path.GetDirectoryName(imgPath),
				Metadata = null
			};
		}
	}
}
