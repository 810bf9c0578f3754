// Stand-in for Managed DirectX's Effect (Microsoft.DirectX.Direct3D), which needs Windows. It reads
// the effect file from disk and knows the techniques and parameters that it declares, refusing
// other names as D3DX does; it compiles and draws nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Microsoft.DirectX.Direct3D
{
    [Flags]
    public enum ShaderFlags { None = 0 }
    public enum FX { None = 0 }

    public class Include
    {
    }

    public class EffectPool
    {
    }

    public class EffectHandle
    {
        internal EffectHandle()
        {
        }
    }

    public class Effect : IDisposable
    {
        private HashSet<string> techniques = new HashSet<string>();
        private HashSet<string> parameters = new HashSet<string>();

        private Effect(string source)
        {
            source = Regex.Replace(source, @"//[^\n]*|/\*.*?\*/", " ", RegexOptions.Singleline);
            // Only the top level declares parameters and techniques: nested blocks are dropped.
            string previous;
            do
            {
                previous = source;
                source = Regex.Replace(source, @"\{[^{}]*\}", ";");
            } while (source != previous);
            foreach (Match m in Regex.Matches(source, @"(?:^|;)\s*(?:(?:uniform|shared|const|extern)\s+)*(\w+)\s+(\w+)\s*(?=[:=;\[<])"))
            {
                (m.Groups[1].Value == "technique" ? techniques : parameters).Add(m.Groups[2].Value);
            }
        }

        /// <summary>Returns null with an error text when the file can't be read.</summary>
        public static Effect FromFile(Device device, string sourceDataFile, Include includeFile, string skipConstants, ShaderFlags flags, EffectPool pool, out string compilationErrors)
        {
            // Compilation errors are never reported here: any readable file gives an effect and an
            // empty error text, whereas D3DX compiles the source and fails on invalid code.
            try
            {
                Effect effect = new Effect(File.ReadAllText(sourceDataFile));
                compilationErrors = "";
                return effect;
            }
            catch (IOException e)
            {
                compilationErrors = e.Message;
                return null;
            }
        }

        public EffectHandle Technique { get; set; }

        public EffectHandle GetTechnique(string name)
        {
            if (!techniques.Contains(name)) throw new ArgumentException("No technique " + name + " in the effect.");
            return new EffectHandle();
        }

        private void CheckParameter(string name)
        {
            if (!parameters.Contains(name)) throw new ArgumentException("No parameter " + name + " in the effect.");
        }

        public void SetValue(string parameter, Vector4 value)
        {
            CheckParameter(parameter);
        }

        public void SetValue(string parameter, Matrix value)
        {
            CheckParameter(parameter);
        }

        public void SetValue(string parameter, Texture value)
        {
            CheckParameter(parameter);
        }

        public int Begin(FX flags)
        {
            // Always 1 here; Managed DirectX returns the number of passes in the current
            // technique.
            return 1;
        }

        public void BeginPass(int pass)
        {
        }

        public void CommitChanges()
        {
        }

        public void EndPass()
        {
        }

        public void End()
        {
        }

        public void OnLostDevice()
        {
        }

        public void OnResetDevice()
        {
        }

        public void Dispose()
        {
        }
    }
}
