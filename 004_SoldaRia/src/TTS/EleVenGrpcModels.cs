/*
 * Two protobuf message types for a text-to-speech catalog reply. ElevenLabsCatalogResponse carries
 * a validity flag, failure text, account and subscription names, two credit counters, and repeated
 * lists of languages, voices and models. ElevenLabsLanguage is one entry in the languages list and
 * holds an id, a display name, a voice count and locale strings. Each type follows the
 * Google.Protobuf message contract: the static parser creates an empty instance, InternalMergeFrom
 * fills it tag by tag, InternalWriteTo emits only non-default fields in field-number order, and
 * CalculateSize must predict exactly the bytes the writer produces. Tags the reader does not
 * recognise are kept in _unknownFields and written back out, so a parse-then-write round trip
 * keeps them.
 */
using System;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;

namespace TTS
{
    /// <summary>
    /// Top-level catalog reply; the nested language, voice and model lists are owned by this
    /// instance and are deep-copied by Clone.
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class ElevenLabsCatalogResponse : IMessage<ElevenLabsCatalogResponse>, IMessage, IEquatable<ElevenLabsCatalogResponse>, IDeepCloneable<ElevenLabsCatalogResponse>, IBufferMessage
    {
        /// <summary>
        /// Shared by all callers; its factory returns a fresh empty message, which the parse path
        /// then fills through InternalMergeFrom.
        /// </summary>
        private static readonly MessageParser<ElevenLabsCatalogResponse> _parser = new MessageParser<ElevenLabsCatalogResponse>(() => new ElevenLabsCatalogResponse());

        /// <summary>
        /// Tag 58 is (7 &lt;&lt; 3) | 2: field number 7 with wire type 2 (length-delimited), which
        /// is how each embedded language message is framed.
        /// </summary>
        private static readonly FieldCodec<ElevenLabsLanguage> _repeated_languages_codec = FieldCodec.ForMessage(58, ElevenLabsLanguage.Parser);
        /// <summary>
        /// Tag 66 is (8 &lt;&lt; 3) | 2, field 8 as a length-delimited embedded voice message.
        /// </summary>
        private static readonly FieldCodec<ElevenLabsVoice> _repeated_voices_codec = FieldCodec.ForMessage(66, ElevenLabsVoice.Parser);
        /// <summary>
        /// Tag 74 is (9 &lt;&lt; 3) | 2, field 9 as a length-delimited embedded model message.
        /// </summary>
        private static readonly FieldCodec<ElevenLabsModel> _repeated_models_codec = FieldCodec.ForMessage(74, ElevenLabsModel.Parser);

        /// <summary>
        /// Stays null until an unrecognised tag is read or merged in; every user of this field
        /// checks for null or passes it to UnknownFieldSet helpers that accept null.
        /// </summary>
        UnknownFieldSet _unknownFields;

        /// <summary>
        /// Field numbers form the wire tags below as (number &lt;&lt; 3) | wireType, so changing
        /// any constant also means changing the matching tag literals in the reader, writer and
        /// codecs.
        /// </summary>
        public const int IsValidFieldNumber = 1;
        private bool isValid_;

        public const int FailureReasonFieldNumber = 2;
        /// <summary>
        /// Strings start as empty rather than null, and the setters reject null, so Length checks
        /// elsewhere never need a null guard.
        /// </summary>
        private string failureReason_ = "";

        public const int AccountNameFieldNumber = 3;
        private string accountName_ = "";

        public const int SubscriptionNameFieldNumber = 4;
        private string subscriptionName_ = "";

        public const int CreditsUsedFieldNumber = 5;
        /// <summary>
        /// Zero is the proto3 default, so a zero value is never written and reads back as zero.
        /// </summary>
        private long creditsUsed_;

        public const int CreditsLimitFieldNumber = 6;
        private long creditsLimit_;

        public const int LanguagesFieldNumber = 7;
        /// <summary>
        /// Readonly and exposed without a setter: callers add to or clear the list in place instead
        /// of replacing it.
        /// </summary>
        private readonly RepeatedField<ElevenLabsLanguage> languages_ = new RepeatedField<ElevenLabsLanguage>();

        public const int VoicesFieldNumber = 8;
        private readonly RepeatedField<ElevenLabsVoice> voices_ = new RepeatedField<ElevenLabsVoice>();

        public const int ModelsFieldNumber = 9;
        private readonly RepeatedField<ElevenLabsModel> models_ = new RepeatedField<ElevenLabsModel>();

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageParser<ElevenLabsCatalogResponse> Parser
        {
            get
            {
                return _parser;
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
        {
            get
            {
                // Index 5 must match this message's position in TtsReflection's descriptor list;
                // reordering messages there would bind reflection to the wrong type.
                return TtsReflection.Descriptor.MessageTypes[5];
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor
        {
            get
            {
                return Descriptor;
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ElevenLabsCatalogResponse()
        {
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ElevenLabsCatalogResponse(ElevenLabsCatalogResponse other)
        : this()
        {
            // Strings and scalars are copied directly because strings are immutable; only the
            // collections and unknown fields need real copies.
            isValid_ = other.isValid_;
            failureReason_ = other.failureReason_;
            accountName_ = other.accountName_;
            subscriptionName_ = other.subscriptionName_;
            creditsUsed_ = other.creditsUsed_;
            creditsLimit_ = other.creditsLimit_;
            // RepeatedField.Clone also clones each message element, so editing a language in the
            // copy leaves the original untouched.
            languages_ = other.languages_.Clone();
            voices_ = other.voices_.Clone();
            models_ = other.models_.Clone();
            // UnknownFieldSet.Clone returns null for a null input, keeping the "no unknown fields"
            // state.
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ElevenLabsCatalogResponse Clone()
        {
            // Deep copy through the copy constructor.
            return new ElevenLabsCatalogResponse(this);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool IsValid
        {
            get
            {
                return isValid_;
            }
            set
            {
                isValid_ = value;
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string FailureReason
        {
            get
            {
                return failureReason_;
            }
            set
            {
                // Throws ArgumentNullException on null, which keeps the non-null invariant the
                // Length checks rely on.
                failureReason_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string AccountName
        {
            get
            {
                return accountName_;
            }
            set
            {
                accountName_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string SubscriptionName
        {
            get
            {
                return subscriptionName_;
            }
            set
            {
                subscriptionName_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public long CreditsUsed
        {
            get
            {
                return creditsUsed_;
            }
            set
            {
                creditsUsed_ = value;
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public long CreditsLimit
        {
            get
            {
                return creditsLimit_;
            }
            set
            {
                creditsLimit_ = value;
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public RepeatedField<ElevenLabsLanguage> Languages
        {
            get
            {
                // Getter only; the collection instance is fixed for the object's lifetime except
                // in the copy constructor.
                return languages_;
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public RepeatedField<ElevenLabsVoice> Voices
        {
            get
            {
                return voices_;
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public RepeatedField<ElevenLabsModel> Models
        {
            get
            {
                return models_;
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            // A non-ElevenLabsCatalogResponse argument becomes null through "as" and so compares
            // unequal.
            return Equals(other as ElevenLabsCatalogResponse);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(ElevenLabsCatalogResponse other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            // Field-by-field value comparison; string != is an ordinal comparison, so values
            // differing only in case are unequal.
            if (IsValid != other.IsValid) return false;
            if (FailureReason != other.FailureReason) return false;
            if (AccountName != other.AccountName) return false;
            if (SubscriptionName != other.SubscriptionName) return false;
            if (CreditsUsed != other.CreditsUsed) return false;
            if (CreditsLimit != other.CreditsLimit) return false;
            // RepeatedField equality compares count and elements in order, so the same languages
            // in a different order are unequal.
            if (!languages_.Equals(other.languages_)) return false;
            if (!voices_.Equals(other.voices_)) return false;
            if (!models_.Equals(other.models_)) return false;
            // The static object.Equals treats two null sets as equal, so messages with no unknown
            // fields still match.
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            // Fields at their default value are skipped, so an unset field and one explicitly set
            // to false, "" or 0 hash the same, matching Equals.
            int hash = 1;
            if (IsValid != false) hash ^= IsValid.GetHashCode();
            if (FailureReason.Length != 0) hash ^= FailureReason.GetHashCode();
            if (AccountName.Length != 0) hash ^= AccountName.GetHashCode();
            if (SubscriptionName.Length != 0) hash ^= SubscriptionName.GetHashCode();
            if (CreditsUsed != 0L) hash ^= CreditsUsed.GetHashCode();
            if (CreditsLimit != 0L) hash ^= CreditsLimit.GetHashCode();
            // Lists are always mixed in; an empty list contributes its own fixed hash.
            hash ^= languages_.GetHashCode();
            hash ^= voices_.GetHashCode();
            hash ^= models_.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            // Renders the message as JSON for debugging; the DebuggerDisplay attribute on the
            // class shows this text.
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            // Routes into InternalWriteTo through the buffer-based writer.
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            // Proto3 omits default values: a false flag, empty string or zero count writes no
            // bytes at all.
            if (IsValid != false)
            {
                // Tag 8 is (1 << 3) | 0: field 1 as a varint.
                output.WriteRawTag(8);
                output.WriteBool(IsValid);
            }
            if (FailureReason.Length != 0)
            {
                // Tag 18 is (2 << 3) | 2: field 2 as a length-prefixed string.
                output.WriteRawTag(18);
                output.WriteString(FailureReason);
            }
            if (AccountName.Length != 0)
            {
                output.WriteRawTag(26);
                output.WriteString(AccountName);
            }
            if (SubscriptionName.Length != 0)
            {
                output.WriteRawTag(34);
                output.WriteString(SubscriptionName);
            }
            if (CreditsUsed != 0L)
            {
                // Tag 40 is (5 << 3) | 0 and tag 48 below is (6 << 3) | 0, both int64 varints.
                output.WriteRawTag(40);
                output.WriteInt64(CreditsUsed);
            }
            if (CreditsLimit != 0L)
            {
                output.WriteRawTag(48);
                output.WriteInt64(CreditsLimit);
            }
            // Each element is written with its own tag and length prefix; an empty list writes
            // nothing.
            languages_.WriteTo(ref output, _repeated_languages_codec);
            voices_.WriteTo(ref output, _repeated_voices_codec);
            models_.WriteTo(ref output, _repeated_models_codec);
            // Re-emits fields this type does not recognise, after all known fields.
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            // Must agree byte for byte with InternalWriteTo; every tag here costs one byte because
            // each tag value is below 128.
            int size = 0;
            if (IsValid != false)
            {
                // One tag byte plus one byte for the bool varint true.
                size += 1 + 1;
            }
            if (FailureReason.Length != 0)
            {
                // One tag byte plus the length prefix and UTF-8 bytes of the string.
                size += 1 + CodedOutputStream.ComputeStringSize(FailureReason);
            }
            if (AccountName.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(AccountName);
            }
            if (SubscriptionName.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(SubscriptionName);
            }
            if (CreditsUsed != 0L)
            {
                // A negative int64 takes ten varint bytes; for example -1 adds 1 + 10 = 11 bytes.
                size += 1 + CodedOutputStream.ComputeInt64Size(CreditsUsed);
            }
            if (CreditsLimit != 0L)
            {
                size += 1 + CodedOutputStream.ComputeInt64Size(CreditsLimit);
            }
            // Counts each element's tag, length prefix and body through the same codec the writer
            // uses.
            size += languages_.CalculateSize(_repeated_languages_codec);
            size += voices_.CalculateSize(_repeated_voices_codec);
            size += models_.CalculateSize(_repeated_models_codec);
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(ElevenLabsCatalogResponse other)
        {
            // Merging from null is a no-op rather than an error.
            if (other == null)
            {
                return;
            }
            // Only non-default values overwrite: if this is true and other is false, this stays
            // true, because false cannot be told apart from unset.
            if (other.IsValid != false)
            {
                IsValid = other.IsValid;
            }
            if (other.FailureReason.Length != 0)
            {
                FailureReason = other.FailureReason;
            }
            if (other.AccountName.Length != 0)
            {
                AccountName = other.AccountName;
            }
            if (other.SubscriptionName.Length != 0)
            {
                SubscriptionName = other.SubscriptionName;
            }
            if (other.CreditsUsed != 0L)
            {
                CreditsUsed = other.CreditsUsed;
            }
            if (other.CreditsLimit != 0L)
            {
                CreditsLimit = other.CreditsLimit;
            }
            // Lists append instead of replacing: merging 3 languages into 2 leaves 5, and
            // duplicates are kept.
            languages_.Add(other.languages_);
            voices_.Add(other.voices_);
            models_.Add(other.models_);
            // Combines both unknown-field sets; the result stays null only if both are null.
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            // Routes into InternalMergeFrom; fields already set are kept unless the input
            // overrides them.
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            // ReadTag returns 0 when the input or current length limit is exhausted, which ends
            // the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 marks the end of a group, so parsing stops here and leaves the
                // closing tag to the enclosing reader.
                if ((tag & 7) == 4)
                {
                    // Abort on any end group tag.
                    return;
                }
                switch (tag)
                {
                    default:
                        // Unrecognised tags, including known field numbers arriving with an
                        // unexpected wire type, are stored rather than dropped.
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8:
                        {
                            // A scalar tag may appear more than once; each read overwrites the
                            // previous value, so the last occurrence wins.
                            IsValid = input.ReadBool();
                            break;
                        }
                    case 18:
                        {
                            FailureReason = input.ReadString();
                            break;
                        }
                    case 26:
                        {
                            AccountName = input.ReadString();
                            break;
                        }
                    case 34:
                        {
                            SubscriptionName = input.ReadString();
                            break;
                        }
                    case 40:
                        {
                            CreditsUsed = input.ReadInt64();
                            break;
                        }
                    case 48:
                        {
                            CreditsLimit = input.ReadInt64();
                            break;
                        }
                    case 58:
                        {
                            // Each tag 58 record holds one embedded language message, which is
                            // parsed and appended; records need not be contiguous.
                            languages_.AddEntriesFrom(ref input, _repeated_languages_codec);
                            break;
                        }
                    case 66:
                        {
                            voices_.AddEntriesFrom(ref input, _repeated_voices_codec);
                            break;
                        }
                    case 74:
                        {
                            models_.AddEntriesFrom(ref input, _repeated_models_codec);
                            break;
                        }
                }
            }
        }
    }

    /// <summary>
    /// One language entry inside the catalog response's languages list, with the same parse, write,
    /// merge and clone behaviour as the response.
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class ElevenLabsLanguage : IMessage<ElevenLabsLanguage>, IMessage, IEquatable<ElevenLabsLanguage>, IDeepCloneable<ElevenLabsLanguage>, IBufferMessage
    {
        private static readonly MessageParser<ElevenLabsLanguage> _parser = new MessageParser<ElevenLabsLanguage>(() => new ElevenLabsLanguage());

        /// <summary>
        /// Tag 34 is (4 &lt;&lt; 3) | 2; each locale string is a separate tag-34 record, since
        /// strings cannot be packed.
        /// </summary>
        private static readonly FieldCodec<string> _repeated_locales_codec = FieldCodec.ForString(34);

        UnknownFieldSet _unknownFields;

        public const int LanguageIdFieldNumber = 1;
        private string languageId_ = "";

        public const int DisplayNameFieldNumber = 2;
        private string displayName_ = "";

        public const int VoiceCountFieldNumber = 3;
        /// <summary>
        /// Signed int32; zero is the default and is not written.
        /// </summary>
        private int voiceCount_;

        public const int LocalesFieldNumber = 4;
        /// <summary>
        /// Readonly collection edited in place through the Locales getter.
        /// </summary>
        private readonly RepeatedField<string> locales_ = new RepeatedField<string>();

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageParser<ElevenLabsLanguage> Parser
        {
            get
            {
                return _parser;
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
        {
            get
            {
                // Index 6 must match this message's position in TtsReflection's descriptor list.
                return TtsReflection.Descriptor.MessageTypes[6];
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor
        {
            get
            {
                return Descriptor;
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ElevenLabsLanguage()
        {
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ElevenLabsLanguage(ElevenLabsLanguage other)
        : this()
        {
            // Strings and the count copy directly; the locale list is cloned so the two instances
            // do not share it.
            languageId_ = other.languageId_;
            displayName_ = other.displayName_;
            voiceCount_ = other.voiceCount_;
            locales_ = other.locales_.Clone();
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ElevenLabsLanguage Clone()
        {
            return new ElevenLabsLanguage(this);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string LanguageId
        {
            get
            {
                return languageId_;
            }
            set
            {
                // Rejects null with ArgumentNullException, so LanguageId.Length is always valid.
                languageId_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string DisplayName
        {
            get
            {
                return displayName_;
            }
            set
            {
                displayName_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int VoiceCount
        {
            get
            {
                return voiceCount_;
            }
            set
            {
                voiceCount_ = value;
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public RepeatedField<string> Locales
        {
            get
            {
                // No setter; callers modify the returned list directly.
                return locales_;
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as ElevenLabsLanguage);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(ElevenLabsLanguage other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            // Ordinal string comparison and exact integer match; locale order matters in the list
            // comparison below.
            if (LanguageId != other.LanguageId) return false;
            if (DisplayName != other.DisplayName) return false;
            if (VoiceCount != other.VoiceCount) return false;
            if (!locales_.Equals(other.locales_)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            // Default values are skipped, in line with Equals and the proto3 rule that default
            // means unset.
            if (LanguageId.Length != 0) hash ^= LanguageId.GetHashCode();
            if (DisplayName.Length != 0) hash ^= DisplayName.GetHashCode();
            if (VoiceCount != 0) hash ^= VoiceCount.GetHashCode();
            hash ^= locales_.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (LanguageId.Length != 0)
            {
                // Tag 10 is (1 << 3) | 2: field 1 as a length-prefixed string.
                output.WriteRawTag(10);
                output.WriteString(LanguageId);
            }
            if (DisplayName.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteString(DisplayName);
            }
            if (VoiceCount != 0)
            {
                // Tag 24 is (3 << 3) | 0; a negative count is sign-extended to a ten-byte varint.
                output.WriteRawTag(24);
                output.WriteInt32(VoiceCount);
            }
            // Writes one tag-34 record per locale in list order; an empty list writes nothing.
            locales_.WriteTo(ref output, _repeated_locales_codec);
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (LanguageId.Length != 0)
            {
                // One tag byte plus length prefix plus UTF-8 bytes, matching the writer.
                size += 1 + CodedOutputStream.ComputeStringSize(LanguageId);
            }
            if (DisplayName.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(DisplayName);
            }
            if (VoiceCount != 0)
            {
                // ComputeInt32Size gives ten bytes for negatives, so a count of -1 adds 1 + 10 =
                // 11, as the writer emits.
                size += 1 + CodedOutputStream.ComputeInt32Size(VoiceCount);
            }
            // Sum of tag, length prefix and bytes for every locale string.
            size += locales_.CalculateSize(_repeated_locales_codec);
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(ElevenLabsLanguage other)
        {
            // A null source changes nothing.
            if (other == null)
            {
                return;
            }
            if (other.LanguageId.Length != 0)
            {
                LanguageId = other.LanguageId;
            }
            if (other.DisplayName.Length != 0)
            {
                DisplayName = other.DisplayName;
            }
            // A zero count in the source cannot clear a non-zero count here.
            if (other.VoiceCount != 0)
            {
                VoiceCount = other.VoiceCount;
            }
            // Locales are appended, so merging ["en"] into ["en"] gives ["en", "en"].
            locales_.Add(other.locales_);
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            // Routes into InternalMergeFrom below.
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            // Runs until ReadTag returns 0 at the end of the input or the current length limit.
            while ((tag = input.ReadTag()) != 0)
            {
                // An end-group wire type stops this message and hands control back to the caller.
                if ((tag & 7) == 4)
                {
                    // Abort on any end group tag.
                    return;
                }
                switch (tag)
                {
                    default:
                        // Unknown or mismatched tags go into _unknownFields, which is created on
                        // first use.
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        {
                            // Overwrites any earlier value, so the last occurrence of tag 10 wins.
                            LanguageId = input.ReadString();
                            break;
                        }
                    case 18:
                        {
                            DisplayName = input.ReadString();
                            break;
                        }
                    case 24:
                        {
                            // Reads a varint as int32; a repeated tag 24 overwrites the previous
                            // count.
                            VoiceCount = input.ReadInt32();
                            break;
                        }
                    case 34:
                        {
                            // Appends one string per tag-34 record, keeping wire order.
                            locales_.AddEntriesFrom(ref input, _repeated_locales_codec);
                            break;
                        }
                }
            }
        }
    }
}
