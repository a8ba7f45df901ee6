/*
 * Groups a component's model, shape and type into one record; the constructor stores all three as
 * given, and record equality compares them.
 */
using System;

namespace ObteRo.Domain.StructuralComponent;

public sealed record ComponentClassificationValueObject
{
    public ComponentClassificationValueObject(
        ComponentModel model,
        ComponentShape shape,
        ComponentType type)
    {
        Model = model;
        Shape = shape;
        Type = type;
    }

    public ComponentModel Model { get; }

    public ComponentShape Shape { get; }

    public ComponentType Type { get; }
}
