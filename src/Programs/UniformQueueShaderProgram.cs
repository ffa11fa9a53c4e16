/*
 * Buffers uniform values by type in dictionaries keyed by uniform name, and sends them to GL only
 * while this program is the current shader. Callers can therefore set uniforms at any time without
 * binding the program first. Each Queue method stores the value and flushes at once if the program
 * is already current; otherwise Use flushes every queue right after binding. The direct Uniform
 * overloads in this class need the program to be current and throw if it is not. Initialize and
 * Recompile set the compile order, with SetPrefix, SetDefaults and AddSettingsWatchers as subclass
 * hooks, and Dispose runs teardown through two overridable hooks.
 */
using RenriLia.Utils;
using OpenTK.Graphics.OpenGL;
using System;
using System.Collections.Generic;   // Dictionary

using Vintagestory.API.Client;      // Matrixf
using Vintagestory.API.MathTools;   // Vec2i, Vec2f, Vec3i, Vec3f, Vec3d, Vec4f
using Vintagestory.Client.NoObf;    // ShaderProgramBase.CurrentShaderProgram

using static OpenTK.Graphics.OpenGL.GL; // GL methods

namespace RenriLia.Programs
{
    internal abstract class UniformQueueShaderProgram : ShaderProgramCompute
    {
        #region Fields
        /// <summary>
        /// Initialize activates this before compiling and puts its last captured message into the
        /// compile exception.
        /// </summary>
        private readonly LogInterceptor _logInterceptor;
        #endregion

        #region Queue
        /// <summary>
        /// There is one queue per uniform type. Keys are uniform names, so queuing the same name
        /// twice before a flush keeps only the latest value, and GL gets one call per name.
        /// </summary>
        private readonly Dictionary<string, float> _uniformQueueFloat = [];
        private readonly Dictionary<string, int> _uniformQueueInt = [];
        private readonly Dictionary<string, float[]> _uniformQueueMatrix4x2 = [];
        private readonly Dictionary<string, float[]> _uniformQueueMatrix2x4 = [];
        private readonly Dictionary<string, float[]> _uniformQueueMatrix3 = [];
        /// <summary>
        /// Array queues keep the element count beside the packed floats, because the GL call takes
        /// the count separately from the data.
        /// </summary>
        private readonly Dictionary<string, (float[] Data, int Count)> _uniformQueueMatrix4Array = [];
        private readonly Dictionary<string, (float[] Data, int Count)> _uniformQueueMatrix2x4Array = [];
        private readonly Dictionary<string, float[]> _uniformQueueMatrix = [];
        private readonly Dictionary<string, Vec2i> _uniformQueueVec2i = [];
        private readonly Dictionary<string, Vec2f> _uniformQueueVec2f = [];
        private readonly Dictionary<string, Vec3i> _uniformQueueVec3i = [];
        private readonly Dictionary<string, Vec4i> _uniformQueueVec4i = [];
        private readonly Dictionary<string, Vec3f> _uniformQueueVec3f = [];
        private readonly Dictionary<string, Vec3d> _uniformQueueVec3d = [];
        private readonly Dictionary<string, Vec4f> _uniformQueueVec4f = [];

        /// <summary>
        /// Sends every pending value through the matching Uniform call, then empties that queue.
        /// Each queue is cleared only after its loop ends, because removing entries while
        /// enumerating Keys would throw. This must only run while this program is current: the
        /// calls target the bound program, and the overloads defined in this class throw otherwise.
        /// </summary>
        private void UpdateUniforms()
        {
            foreach (var name in _uniformQueueFloat.Keys)
            {
                Uniform(name, _uniformQueueFloat[name]);
            }
            _uniformQueueFloat.Clear();

            foreach (var name in _uniformQueueInt.Keys)
            {
                Uniform(name, _uniformQueueInt[name]);
            }
            _uniformQueueInt.Clear();

            foreach (var name in _uniformQueueMatrix4x2.Keys)
            {
                UniformMatrix4x2(name, _uniformQueueMatrix4x2[name]);
            }
            _uniformQueueMatrix4x2.Clear();

            foreach (var name in _uniformQueueMatrix2x4.Keys)
            {
                UniformMatrix2x4(name, _uniformQueueMatrix2x4[name]);
            }
            _uniformQueueMatrix2x4.Clear();

            foreach (var name in _uniformQueueMatrix3.Keys)
            {
                UniformMatrix3(name, _uniformQueueMatrix3[name]);
            }
            _uniformQueueMatrix3.Clear();

            foreach (var name in _uniformQueueMatrix.Keys)
            {
                UniformMatrix(name, _uniformQueueMatrix[name]);
            }
            _uniformQueueMatrix.Clear();

            // Sends each entry through UniformMatrices with its stored count, so one call uploads
            // count consecutive 4x4 matrices.
            foreach (var name in _uniformQueueMatrix4Array.Keys)
            {
                UniformMatrices(name, _uniformQueueMatrix4Array[name].Count, _uniformQueueMatrix4Array[name].Data);
            }
            _uniformQueueMatrix4Array.Clear();

            foreach (var name in _uniformQueueMatrix2x4Array.Keys)
            {
                // Uses the count parameter of UniformMatrix2x4, so GL reads count times 8 floats
                // from Data.
                UniformMatrix2x4(name, _uniformQueueMatrix2x4Array[name].Data, _uniformQueueMatrix2x4Array[name].Count);
            }
            _uniformQueueMatrix2x4Array.Clear();

            foreach (var name in _uniformQueueVec2f.Keys)
            {
                Uniform(name, _uniformQueueVec2f[name]);
            }
            _uniformQueueVec2f.Clear();

            foreach (var name in _uniformQueueVec3f.Keys)
            {
                Uniform(name, _uniformQueueVec3f[name]);
            }
            _uniformQueueVec3f.Clear();

            foreach (var name in _uniformQueueVec2i.Keys)
            {
                Uniform(name, _uniformQueueVec2i[name]);
            }
            _uniformQueueVec2i.Clear();

            foreach (var name in _uniformQueueVec3i.Keys)
            {
                Uniform(name, _uniformQueueVec3i[name]);
            }
            _uniformQueueVec3i.Clear();

            foreach (var name in _uniformQueueVec4i.Keys)
            {
                Uniform(name, _uniformQueueVec4i[name]);
            }
            _uniformQueueVec4i.Clear();

            foreach (var name in _uniformQueueVec3d.Keys)
            {
                Uniform(name, _uniformQueueVec3d[name]);
            }
            _uniformQueueVec3d.Clear();

            foreach (var name in _uniformQueueVec4f.Keys)
            {
                Uniform(name, _uniformQueueVec4f[name]);
            }
            _uniformQueueVec4f.Clear();
        }

        /// <summary>
        /// Every Queue method below works the same way. It overwrites the pending entry, then
        /// flushes at once if this program is the one bound. A value set while the program is
        /// current takes effect immediately instead of waiting for the next Use.
        /// </summary>
        internal void QueueUniformFloat(string name, float value)
        {
            _uniformQueueFloat[name] = value;
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }

        internal void QueueUniformInt(string name, int value)
        {
            _uniformQueueInt[name] = value;
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }

        internal void QueueUniformMatrix4x2(string name, float[] value)
        {
            // Array.Clone copies the floats, so later edits to the caller's array do not change
            // what gets uploaded.
            _uniformQueueMatrix4x2[name] = (float[])value.Clone();
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }

        internal void QueueUniformMatrix2x4(string name, float[] value)
        {
            _uniformQueueMatrix2x4[name] = (float[])value.Clone();
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }

        internal void QueueUniformMatrix3(string name, float[] value)
        {
            _uniformQueueMatrix3[name] = (float[])value.Clone();
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }

        internal void QueueUniformMatrix4Array(string name, float[] data, int count)
        {
            _uniformQueueMatrix4Array[name] = (data, count);
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }

        /// <summary>
        /// Packs count matrices into one flat array, 16 floats each, in order. For count 2, the
        /// second matrix fills indices 16 to 31 of a 32-float array. data must hold at least count
        /// matrices, each with at least 16 values, or the copy throws. A count of 0 queues an empty
        /// array.
        /// </summary>
        internal void QueueUniformMatrix4Array(string name, Matrixf[] data, int count)
        {
            float[] clonedData = new float[count * 16];
            for (int i = 0; i < count; i++)
            {
                data[i].Values.AsSpan(0, 16).CopyTo(clonedData.AsSpan(i * 16, 16));
            }
            _uniformQueueMatrix4Array[name] = (clonedData, count);
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }

        internal void QueueUniformMatrix2x4Array(string name, float[] data, int count)
        {
            _uniformQueueMatrix2x4Array[name] = (data, count);
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }

        internal void QueueUniformFloatArr(string name, float[] value)
        {
            // Stored in the queue that UpdateUniforms sends through UniformMatrix.
            _uniformQueueMatrix[name] = (float[])value.Clone();
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }

        internal void QueueUniformVec2i(string name, Vec2i value)
        {
            _uniformQueueVec2i[name] = value.Copy();
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }

        internal void QueueUniformVec2f(string name, Vec2f value)
        {
            _uniformQueueVec2f[name] = value.Clone();
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }

        internal void QueueUniformVec3i(string name, Vec3i value)
        {
            _uniformQueueVec3i[name] = value.Clone();
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }

        internal void QueueUniformVec4i(string name, Vec4i value)
        {
            // Builds a new Vec4i from the four components, so the queued value is a separate
            // instance from the caller's.
            _uniformQueueVec4i[name] = new Vec4i(value.X, value.Y, value.Z, value.W);
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }

        internal void QueueUniformVec3f(string name, Vec3f value)
        {
            _uniformQueueVec3f[name] = value.Clone();
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }

        internal void QueueUniformVec3d(string name, Vec3d value)
        {
            _uniformQueueVec3d[name] = value.Clone();
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }

        internal void QueueUniformVec4f(string name, Vec4f value)
        {
            _uniformQueueVec4f[name] = value.Clone();
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId == ProgramId) UpdateUniforms();
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Stores the asset domain on the base and keeps the interceptor for use during Initialize.
        /// </summary>
        public UniformQueueShaderProgram(string assetDomain, LogInterceptor logInterceptor)
        {
            AssetDomain = assetDomain;
            _logInterceptor = logInterceptor;
        }
        #endregion

        #region Uniform Calls
        /// <summary>
        /// The overloads in this region upload immediately. They throw InvalidOperationException,
        /// naming PassName, unless this program is the current shader. The queue methods above
        /// avoid that requirement.
        /// </summary>
        public void Uniform(string uniformName, Vec2i value)
        {
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId != ProgramId) throw new InvalidOperationException("Can't set uniform on not active shader " + PassName + "!");
            Uniform2(uniformLocations[uniformName], value.X, value.Y);
        }

        public void Uniform(string uniformName, Vec4i value)
        {
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId != ProgramId) throw new InvalidOperationException("Can't set uniform on not active shader " + PassName + "!");
            Uniform4(uniformLocations[uniformName], value.X, value.Y, value.Z, value.W);
        }

        /// <summary>
        /// Passes transpose false, so matrices are read column-major, and count matrices are read
        /// back to back. A 4x2 matrix takes 8 floats and a 3x3 matrix takes 9.
        /// </summary>
        public void UniformMatrix4x2(string uniformName, float[] matrix, int count = 1)
        {
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId != ProgramId) throw new InvalidOperationException("Can't set uniform on not active shader " + PassName + "!");
            GL.UniformMatrix4x2(uniformLocations[uniformName], count, false, matrix);
        }

        public void UniformMatrix2x4(string uniformName, float[] matrix, int count = 1)
        {
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId != ProgramId) throw new InvalidOperationException("Can't set uniform on not active shader " + PassName + "!");
            GL.UniformMatrix2x4(uniformLocations[uniformName], count, false, matrix);
        }

        public void UniformMatrix3(string uniformName, float[] matrix, int count = 1)
        {
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId != ProgramId) throw new InvalidOperationException("Can't set uniform on not active shader " + PassName + "!");
            GL.UniformMatrix3(uniformLocations[uniformName], count, false, matrix);
        }

        /// <summary>
        /// Passes the double components, which selects the OpenTK double-precision overload, so the
        /// matching shader uniform must be a double vector.
        /// </summary>
        public void Uniform(string uniformName, Vec3d value)
        {
            if (ShaderProgramBase.CurrentShaderProgram?.ProgramId != ProgramId) throw new InvalidOperationException("Can't set uniform on not active shader " + PassName + "!");
            Uniform3(uniformLocations[uniformName], value.X, value.Y, value.Z);
        }
        #endregion

        /// <summary>
        /// Binding must come first because UpdateUniforms needs this program to be current. Every
        /// value queued while another program was bound is sent here.
        /// </summary>
        public void Use()
        {
            base.Use();
            UpdateUniforms();
        }

        /// <summary>
        /// SetDefaults runs after Compile so subclasses can queue starting values for the newly
        /// compiled program. The Compile result is returned as is, including false.
        /// </summary>
        public virtual bool Recompile()
        {
            bool result = Compile();
            SetDefaults();
            return result;
        }

        /// <summary>
        /// The order matters. SetPrefix runs before Compile so its prefix code is part of the
        /// compiled source. SetDefaults and AddSettingsWatchers run only after a successful
        /// compile, because a failure throws first.
        /// </summary>
        public virtual void Initialize()
        {
            if (LoadError) throw new ShaderLoadException("[" + GetType().Name + "] Shader failed to load");

            SetPrefix();

            // Activated before compiling so LastLoggedMessage can carry the compile log into the
            // exception text.
            _logInterceptor.Activate(1, 8);
            if (!Compile()) throw new ShaderCompileException("[" + GetType().Name + "] Shader failed to compile:\n" + _logInterceptor.LastLoggedMessage);

            SetDefaults();
            AddSettingsWatchers();
        }

        /// <summary>
        /// Empty hooks; subclasses override the ones they need.
        /// </summary>
        protected virtual void SetPrefix() { }
        protected virtual void SetDefaults() { }
        protected virtual void AddSettingsWatchers() { }
        #region IDisposable
        protected virtual void DisposeManaged() { }
        protected virtual void DisposeUnmanaged() { }

        /// <summary>
        /// Returns at once if Disposed is already true. Managed cleanup runs only when disposing is
        /// true; unmanaged cleanup and base disposal run in both cases.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (Disposed) return;
            if (disposing) DisposeManaged();
            DisposeUnmanaged();
            base.Dispose();
        }

        /// <summary>
        /// Always passes true, so managed hooks such as event unsubscription run.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        #endregion
    }
}
