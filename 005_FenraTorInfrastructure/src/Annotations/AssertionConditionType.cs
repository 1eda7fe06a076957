namespace FenraTor.Infrastructure.Annotations
{
    /// <summary>
    /// Specifies conditional execution based on the value of an incoming parameter.
    /// </summary>
    public enum AssertionConditionType
    {
        /// <summary>
        /// Marked parameter should be evaluated to true.
        /// </summary>
        IS_TRUE = 0,

        /// <summary>
        /// Marked parameter should be evaluated to false.
        /// </summary>
        IS_FALSE = 1,

        /// <summary>
        /// Marked parameter should be evaluated to null value.
        /// </summary>
        IS_NULL = 2,

        /// <summary>
        /// Marked parameter should be evaluated to not null value.
        /// </summary>
        IS_NOT_NULL = 3
    }

    /// <summary>
    /// Specifies the kind of collection element access type.
    /// </summary>
    [System.Flags]
    public enum CollectionAccessType
    {
        /// <summary>
        /// No access applied.
        /// </summary>
        None = 0x00,

        /// <summary>
        /// Reading access. Implies usage of elements but actually could mean that this collection is just read.
        /// </summary>
        Read = 0x01,

        /// <summary>
        /// Modification access. The collection contents are changed. New items could be added, or elements are modified/removed.
        /// </summary>
        ModifyExistingContent = 0x02,

        /// <summary>
        /// Any access to the collection. Includes read, write operations, as well as operations which change the collection itself.
        /// </summary>
        UpdatedContent = 0x06
    }

    /// <summary>
    /// Specifies kinds of implicit use of the symbol.
    /// </summary>
    /// <remarks>Instructs the code analysis that the symbol is used even if it's not accessed explicitly but implicitly.</remarks>
    [System.Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Combines Access, Assign and InstantiatedWithFixedConstructorSignature, which gives 0x07.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        /// <summary>
        /// Only entity marked with attribute considered used.
        /// </summary>
        Access = 0x01,

        /// <summary>
        /// Indicates implicit assignment of one or multiple values to the symbol.
        /// </summary>
        Assign = 0x02,

        /// <summary>
        /// Indicates implicit instantiation of a type with a fixed constructor signature.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 0x04,

        /// <summary>
        /// Indicates implicit instantiation of a type without a fixed constructor signature.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 0x08,

    }

    /// <summary>
    /// Specifies the how the annotated entity will be accessed.
    /// </summary>
    [System.Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Itself, which is 1.
        /// </summary>
        Default = Itself,

        /// <summary>
        /// Entity marked with attribute is accessed directly: e.g. symbol marked with attribute is called.
        /// </summary>
        Itself = 1,

        /// <summary>
        /// Members of the entity marked with attribute are considered used.
        /// </summary>
        Members = 2,

        /// <summary>
        /// Entity marked with attribute and all its members considered used.
        /// This attribute is effectively an <seealso cref="Itself"/> and <see cref="Members"/> combination, so such a form is preferred.
        /// </summary>
        WithMembers = Itself | Members
    }
}
