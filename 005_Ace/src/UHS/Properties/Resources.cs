/*
 * Groups compile-time string constants. Because they are const, each use is replaced by its value
 * when the calling code compiles, so no static initialisation runs and nothing here can change at
 * run time.
 */
namespace Ace.UHS.Properties
{
    /// <summary>
    /// The shape of the hidden resources that UhsCloud signs with. They are not decoded: each
    /// member holds its own name instead of the hidden value, so UhsCloud compiles but cannot
    /// sign (PrepareAuthenticationParams fails when it resolves the first type).
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// nameof yields the bare identifier without the class prefix, so this value is exactly the
        /// text CNC_AddMember. Renaming a member changes its value to match.
        /// </summary>
        internal const string CNC_AddMember = nameof(CNC_AddMember);
        internal const string CNC_AlgorithmBaseType = nameof(CNC_AlgorithmBaseType);
        internal const string CNC_AlgorithmType = nameof(CNC_AlgorithmType);
        internal const string CNC_ArgumentsType = nameof(CNC_ArgumentsType);
        internal const string CNC_BindingFlags = nameof(CNC_BindingFlags);
        internal const string CNC_BufferType = nameof(CNC_BufferType);
        internal const string CNC_BytesMember = nameof(CNC_BytesMember);
        internal const string CNC_CallFlags = nameof(CNC_CallFlags);
        internal const string CNC_CollectionType = nameof(CNC_CollectionType);
        internal const string CNC_ConvertMember = nameof(CNC_ConvertMember);
        internal const string CNC_ConverterType = nameof(CNC_ConverterType);
        internal const string CNC_CreateMember = nameof(CNC_CreateMember);
        internal const string CNC_CurrentMember = nameof(CNC_CurrentMember);
        internal const string CNC_DisposableType = nameof(CNC_DisposableType);
        internal const string CNC_DisposeMember = nameof(CNC_DisposeMember);
        internal const string CNC_ElementType = nameof(CNC_ElementType);
        internal const string CNC_EmptyMember = nameof(CNC_EmptyMember);
        internal const string CNC_EncodingMember = nameof(CNC_EncodingMember);
        internal const string CNC_EncodingType = nameof(CNC_EncodingType);
        internal const string CNC_EnumerateMember = nameof(CNC_EnumerateMember);
        internal const string CNC_EnumeratorType = nameof(CNC_EnumeratorType);
        internal const string CNC_FactoryType = nameof(CNC_FactoryType);
        internal const string CNC_FieldFlags = nameof(CNC_FieldFlags);
        internal const string CNC_FormatMember = nameof(CNC_FormatMember);
        internal const string CNC_GetterFlags = nameof(CNC_GetterFlags);
        internal const string CNC_HashMember = nameof(CNC_HashMember);
        internal const string CNC_JToken = nameof(CNC_JToken);
        internal const string CNC_KeyData = nameof(CNC_KeyData);
        /// <summary>
        /// Names that read as plural, such as this one and CNC_Runtime_Types, still hold a single
        /// string: the identifier itself.
        /// </summary>
        internal const string CNC_KeySeparators = nameof(CNC_KeySeparators);
        internal const string CNC_ListType = nameof(CNC_ListType);
        internal const string CNC_Message_Failed = nameof(CNC_Message_Failed);
        internal const string CNC_MoveMember = nameof(CNC_MoveMember);
        internal const string CNC_NY_Method_FullName = nameof(CNC_NY_Method_FullName);
        internal const string CNC_Object = nameof(CNC_Object);
        internal const string CNC_ParseMember = nameof(CNC_ParseMember);
        internal const string CNC_ReplaceMember = nameof(CNC_ReplaceMember);
        internal const string CNC_ReplacedText = nameof(CNC_ReplacedText);
        internal const string CNC_ResetMember = nameof(CNC_ResetMember);
        internal const string CNC_Runtime_Types = nameof(CNC_Runtime_Types);
        internal const string CNC_SeparatorMember = nameof(CNC_SeparatorMember);
        internal const string CNC_SeparatorType = nameof(CNC_SeparatorType);
        internal const string CNC_SourceType = nameof(CNC_SourceType);
        internal const string CNC_SplitMember = nameof(CNC_SplitMember);
        internal const string CNC_StyleName = nameof(CNC_StyleName);
        internal const string CNC_StyleType = nameof(CNC_StyleType);
        internal const string CNC_ToArrayMember = nameof(CNC_ToArrayMember);
        internal const string CNC_TypeType = nameof(CNC_TypeType);
    }
}
