/*
 * Saves and loads parameter objects as .blk text files chosen through file dialogs. Export
 * serializes the data on its own, wraps that text in an Envelope with a kind tag, version and type
 * name, then serializes, formats and writes the envelope as UTF-8. Import tries three readings in
 * order: the current envelope, a legacy map with Kind and Data keys, and finally the whole text as
 * a bare T. Failures are shown through Messages and reported as false instead of being thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;

using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Rotary
{
    internal static class BlkParameterFile
    {
        /// <summary>
        /// Written into every export; import accepts any positive version and does not compare it
        /// with this value.
        /// </summary>
        private const int _Version = 1;

        /// <summary>
        /// Payload carries the data already serialized as a string, so the envelope can be read
        /// without knowing T.
        /// </summary>
        [SerializeType]
        private sealed class Envelope
        {
            [SerializeMember]
            public string Kind { get; set; }

            [SerializeMember]
            public int Version { get; set; }

            [SerializeMember]
            public string PayloadType { get; set; }

            [SerializeMember]
            public string Payload { get; set; }
        }

        public static bool TryExport<T>(Window owner, string kind, string defaultFileName,
            T data)
        {
            var dlg = new SaveFileDialog
            {
                Title = Strings.WTitle_ExportParamFile,
                Filter = Tr.T("RotaryBlk_FilterParam") + "|*.blk|" + Tr.T("RotarySplit_FilterAll") + "|*.*",
                AddExtension = true,
                DefaultExt = "blk",
                FileName = defaultFileName,
                OverwritePrompt = true,
            };

            if (dlg.ShowDialog(owner) != true)
            {
                return false;
            }

            try
            {
                // The data is serialized first and then nested inside the envelope as a plain
                // string.
                string payload = Serializer.Serialize(data);
                var envelope = new Envelope
                {
                    Kind = kind,
                    Version = _Version,
                    PayloadType = Serializer.ApplyNamespaceAlias(typeof(T).FullName ?? typeof(T).Name),
                    Payload = payload,
                };
                string text = Serializer.Serialize(envelope);
                text = Serializer.Format(text);
                File.WriteAllText(dlg.FileName, text, Encoding.UTF8);
                Messages.Info(string.Format(Tr.T("RotaryBlk_MsgExported"),
                    Path.GetFileName(dlg.FileName)), null, null);
                return true;
            }
            catch (Exception ex)
            {
                // Any serialization or write error ends here and is reported, and the method
                // returns false.
                Messages.Exception(Tr.T("RotaryBlk_MsgExportFailed"), ex, null);
                return false;
            }
        }

        public static bool TryImport<T>(Window owner, string kind, out T data)
        {
            data = default;
            var dlg = new OpenFileDialog
            {
                Title = Strings.WTitle_ImportParamFile,
                Filter = Tr.T("RotaryBlk_FilterParam") + "|*.blk|" + Tr.T("RotarySplit_FilterAll") + "|*.*",
                CheckFileExists = true,
                Multiselect = false,
            };

            if (dlg.ShowDialog(owner) != true)
            {
                return false;
            }

            try
            {
                string text = File.ReadAllText(dlg.FileName, Encoding.UTF8);
                // Short-circuiting means the legacy reader runs only if the envelope reading
                // fails, and the bare parse only if both fail.
                if (!_TryImportEnvelopePayload(text, kind, out data) &&
                    !_TryImportLegacyGenericEnvelope(text, kind, out data))
                {
                    data = Serializer.Deserialize<T>(text);
                }

                // Equality with default(T) means empty: a null object for reference types, and for
                // value types any value equal to the default, such as 0 when T is int.
                if (Equals(data, default(T)))
                {
                    Messages.Error(Tr.T("RotaryBlk_MsgEmptyOrIncompatible"),
                        string.Format(Tr.T("RotaryBlk_MsgImportDetail"), kind, Path.GetFileName(dlg.FileName)),
                        null);
                    return false;
                }

                Messages.Info(string.Format(Tr.T("RotaryBlk_MsgImported"),
                    Path.GetFileName(dlg.FileName)), null, null);
                return true;
            }
            catch (Exception ex)
            {
                Messages.Exception(Tr.T("RotaryBlk_MsgImportFailed"), ex, null);
                return false;
            }
        }

        /// <summary>
        /// Proceeds only when the text starts with a '!' tag whose alias equals the aliased name of
        /// Envelope.
        /// </summary>
        private static bool _TryImportEnvelopePayload<T>(string text, string kind, out T data)
        {
            data = default;

            var peek = new Reader(ref text);
            peek.EatWhiteSpaces();
            if (peek.PeekChar() != '!')
            {
                return false;
            }

            peek.ReadChar();
            string alias = peek.ReadValueString();
            if (alias.IsNullOrEmpty())
            {
                return false;
            }

            string expected = Serializer.ApplyNamespaceAlias(typeof(Envelope).FullName);
            if (alias != expected)
            {
                return false;
            }

            // The peek reader has consumed the tag, so a fresh Reader is used for the full
            // deserialization.
            var envelopeReader = new Reader(ref text);
            Envelope envelope = Serializer.Deserialize<Envelope>(envelopeReader);
            // Kind must match exactly. A file exported for another kind fails here and falls
            // through to the legacy and bare readings.
            if (envelope == null || envelope.Kind != kind || envelope.Version <= 0 ||
                envelope.Payload.IsNullOrEmpty())
            {
                return false;
            }

            data = Serializer.Deserialize<T>(envelope.Payload);
            // A payload that deserializes to default also returns false, which lets the caller try
            // the other readings.
            return !Equals(data, default(T));
        }

        /// <summary>
        /// Reads a map, optionally preceded by a type tag, taking the Kind and Data entries.
        /// </summary>
        private static bool _TryImportLegacyGenericEnvelope<T>(string text, string kind, out T data)
        {
            data = default;

            var r = new Reader(ref text);
            r.EatWhiteSpaces();
            // Any tag is read and discarded without checking it.
            if (r.PeekChar() == '!')
            {
                r.ReadChar();
                r.ReadValueString();
            }

            if (!r.BeginMap())
            {
                return false;
            }

            string mapKind = null;
            T mapData = default;
            while (r.BeginMapKey())
            {
                string key = r.ReadValueString();
                if (!r.BeginMapValue())
                {
                    // A key with no value aborts the legacy reading.
                    return false;
                }

                if (key == "Kind")
                {
                    mapKind = Serializer.Deserialize<string>(r);
                }
                else if (key == "Data")
                {
                    mapData = Serializer.Deserialize<T>(r);
                }
                else
                {
                    // Unknown keys are skipped, so extra entries do not stop the read.
                    r.SkipListOrMapValue();
                }
            }

            r.EndMap();

            // A map without a Kind entry leaves mapKind null and fails unless kind is also null.
            if (mapKind != kind)
            {
                return false;
            }

            data = mapData;
            return !Equals(data, default(T));
        }
    }
}
