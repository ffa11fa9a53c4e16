/*
 * Extends the game's shader program with a compute stage, loading its source from a ".comp" asset
 * and compiling and linking it with any vertex, fragment or geometry stages present. Reflection
 * reaches a private uniform-name collector on the base class and the private static include table
 * of the shader registry, so include lines and uniform lookup work as they do for the game's own
 * shaders. LoadComputeShader must run before Compile so that ComputeShader holds expanded source;
 * Compile then compiles each stage with its prefix inserted, links them, and caches every uniform
 * location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using RenriLia.RenriLia;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Util;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.Client;
using Vintagestory.API.Client;

namespace RenriLia.Programs
{
	public partial class ShaderProgramCompute : ShaderProgram
	{
		/// <summary>
		/// Both lookups run once, during the type's static initialization.
		/// </summary>
		static MethodInfo collectUniformNames = typeof(ShaderProgram).GetMethod("collectUniformNames", BindingFlags.NonPublic | BindingFlags.Instance);
		static Dictionary<string, string> includeRegistry = (Dictionary<string, string>)typeof(ShaderRegistry).GetField("includes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

		public Shader ComputeShader { get; set; }
		public override bool Compile()
		{
			// Each stage is attempted even after an earlier one fails; success stays false once
			// any compile or the link fails, and uniform names are gathered from the stored
			// source, which does not contain the prefix CompileShader inserts.
			bool success = true;
			HashSet<string> uniformNames = new HashSet<string>();
			if (VertexShader != null)
			{
				success &= CompileShader(VertexShader);
				collectUniformNames.Invoke(this, new object[] { VertexShader.Code, uniformNames });
			}

			if (FragmentShader != null)
			{
				success &= CompileShader(FragmentShader);
				collectUniformNames.Invoke(this, new object[] { FragmentShader.Code, uniformNames });
			}

			if (GeometryShader != null)
			{
				success &= CompileShader(GeometryShader);
				collectUniformNames.Invoke(this, new object[] { GeometryShader.Code, uniformNames });
			}

			if (ComputeShader != null)
			{
				success &= CompileShader(ComputeShader);
				collectUniformNames.Invoke(this, new object[] { ComputeShader.Code, uniformNames });
			}


			success &= CreateShaderProgram(this);

			// Get the locations of all of the uniform variables.
			// We can keep these around and reuse them repeatedly from now on.
			string uniformsNotFoundList = "";
			// A location of -1 is still stored, and such names are joined into a single log
			// message only when GL debug mode is on.
			foreach (string item in uniformNames)
			{
				uniformLocations[item] = GL.GetUniformLocation(ProgramId, item);
				if (uniformLocations[item] == -1)
				{
					if (uniformsNotFoundList.Length > 0)
					{
						uniformsNotFoundList += ", ";
					}
					uniformsNotFoundList += item;
				}
			}

			if (uniformsNotFoundList.Length > 0 && ScreenManager.Platform.GlDebugMode)
			{
				RenriLiaModSystem.Instance.Log(EnumLogType.Notification, $"Shader {PassName}: Uniform locations for variables {uniformsNotFoundList} not found (or not used).");
			}


			return success;

		}

		public static void LoadComputeShader(string passName, ShaderProgramCompute program)
		{
			program.PassName = passName;
			Vintagestory.Common.AssetManager assetManager = ScreenManager.Platform.AssetManager;
			string stageExt = ".comp";
			AssetLocation loc = new AssetLocation(program.AssetDomain, "shaders/" + passName + stageExt);
			IAsset asset = assetManager.TryGet_BaseAssets(loc);
			// A missing asset logs the error with the current stack trace and sets LoadError,
			// leaving any existing ComputeShader unchanged.
			if (asset == null)
			{
				ScreenManager.Platform.Logger.Error($"Shader file {loc} not found. Stack trace:\n{Environment.StackTrace}");
				program.LoadError = true;
			}
			else
			{
				string shaderCode = HandleIncludes(program, asset.ToText());

				// An existing Shader object is updated in place, so its code and type change
				// without replacing the instance the program holds.
				if (program.ComputeShader == null)
				{
					program.ComputeShader = new Shader(EnumShaderType.ComputeShader, shaderCode, passName + stageExt);
				}
				else
				{
					program.ComputeShader.Code = shaderCode;
					program.ComputeShader.Type = EnumShaderType.ComputeShader;
				}
			}
		}

		/// <summary>
		/// Each matched include line, with any trailing text on it, is replaced by the registered
		/// source for its trimmed, lower-cased name, and that name is recorded in the program's
		/// includes; "#include Noise.glsl // x" looks up "noise.glsl". A name missing from the
		/// registry makes the dictionary indexer throw KeyNotFoundException. Replacement text is
		/// not scanned again, so include lines inside an included file are not expanded here.
		/// </summary>
		public static string HandleIncludes(ShaderProgram program, string shaderCode)
		{
			return MatchIncludeLine().Replace(shaderCode, delegate(Match m)
			{
				string includeName = m.Groups[1].Value.Trim().ToLowerInvariant();
				program.includes.Add(includeName);
				return includeRegistry[includeName];
			});
		}

		/// <summary>
		/// Matches a bare "#include name.ext" line as well as one with a space or tab and more text
		/// after the file name, such as a trailing comment, and never reaches into the next line.
		/// </summary>
		[GeneratedRegex("^#include\\s+([\\w\\d]+\\.[\\w]+)([ \\t].*)?\\r?$", RegexOptions.Multiline)]
		private static partial Regex MatchIncludeLine();

		public bool CreateShaderProgram(ShaderProgramCompute program)
		{
			bool success = true;
			int programId = GL.CreateProgram();
			program.ProgramId = programId;

			if (program.VertexShader != null)
			{
				GL.AttachShader(programId, program.VertexShader.ShaderId);
			}
			if (program.FragmentShader != null)
			{
				GL.AttachShader(programId, program.FragmentShader.ShaderId);
			}
			if (program.GeometryShader != null)
			{
				GL.AttachShader(programId, program.GeometryShader.ShaderId);
			}
			if (program.ComputeShader != null)
			{
				GL.AttachShader(programId, program.ComputeShader.ShaderId);
			}

			// Attribute locations are bound before LinkProgram because GL applies such bindings
			// only at link time.
			foreach (KeyValuePair<int, string> val in program.attributes)
			{
				GL.BindAttribLocation(program.ProgramId, val.Key, val.Value);
			}

			GL.LinkProgram(programId);
			int[] linkStatus = new int[1];
			GL.GetProgram(programId, GetProgramParameterName.LinkStatus, linkStatus);
			string infoLog = GL.GetProgramInfoLog(programId);

			// The info log is read whatever the outcome but reported only on failure.
			if (linkStatus[0] != 1)
			{
				RenriLiaModSystem.Instance.Log(EnumLogType.Error, "Link error in shader program for pass " + program.PassName + ": " + infoLog.TrimEnd());
				success = false;
			}
			else
			{
				RenriLiaModSystem.Instance.Log(EnumLogType.Notification, "Loaded Shaderprogramm for render pass " + program.PassName + ".");
			}

			return success;
		}

		internal bool CompileShader(Shader shader)
		{
			int shaderId = GL.CreateShader(shader.shaderType);
			shader.ShaderId = shaderId;

			string sourceCode = shader.Code;

			if (sourceCode != null)
			{
				if (sourceCode.IndexOfOrdinal("#version") == -1)
				{
					RenriLiaModSystem.Instance.Log(EnumLogType.Warning, "Shader " + PassName + ": Is not defining a shader version via #version");
				}

				// On macOS every "#version N" is rewritten to 330.
				if (RuntimeEnv.OS == OS.Mac)
				{
					sourceCode = Regex.Replace(sourceCode, "#version \\d+", "#version 330");
				}

				// The prefix goes on the line after "#version": for "#version 430\nvoid main()"
				// the newline is at index 12, so it is inserted at 13. Without "#version" the
				// search starts at 0 and the prefix follows the first line; with no newline at all
				// IndexOf gives -1 and the prefix lands at index 0.
				int insertIndex = sourceCode.IndexOf('\n', Math.Max(0, sourceCode.IndexOfOrdinal("#version"))) + 1;
				sourceCode = sourceCode.Insert(insertIndex, shader.PrefixCode);
			}

			GL.ShaderSource(shaderId, sourceCode);
			GL.CompileShader(shaderId);
			int[] compileStatus = new int[1];
			GL.GetShader(shaderId, ShaderParameter.CompileStatus, compileStatus);
			// On failure the shader id stays on the Shader, and the full source with its prefix is
			// logged at verbose-debug level to help locate the error.
			if (compileStatus[0] != 1)
			{
				string infoLogMessage = GL.GetShaderInfoLog(shaderId);

				RenriLiaModSystem.Instance.Log(EnumLogType.Error, "Shader compile error in " + PassName + " " + infoLogMessage.TrimEnd());
				RenriLiaModSystem.Instance.Log(EnumLogType.VerboseDebug, sourceCode);
				return false;
			}

			return true;
		}

	}

}
