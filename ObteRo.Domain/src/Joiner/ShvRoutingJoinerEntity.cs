/*
 * Immutable routing joiner that fixes its component model to SHV and adds five millimetre
 * dimensions to the base joiner data. The constructor rejects negative dimensions before storing
 * them, so every instance holds values of zero or more. GetOppositeConnector maps one connector's
 * index to the other connector. WithSwappedConnectors builds a new instance with primary and
 * secondary exchanged instead of changing this one.
 */
using System;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Joiner
{
    public class ShvRoutingJoinerEntity : RoutingJoinerEntity
    {
        public double WidthMm { get; }
        public double HeightMm { get; }
        public double Length1Mm { get; }
        public double Length2Mm { get; }
        public double Length3Mm { get; }

        public ShvRoutingJoinerEntity(
            ElementIdValueObject id,
            JoinerTypeEnum joinerType,
            PositionValueObject position,
            ConnectorEntity primaryConnector,
            ConnectorEntity secondaryConnector,
            ComponentShape shape,
            string typeName,
            WiringSystemValueObject wiringSystem,
            MaterialValueObject material,
            RatedCurrentValueObject ratedCurrent,
            double widthMm,
            double heightMm,
            double length1Mm,
            double length2Mm,
            double length3Mm,
            RatedVoltageValueObject ratedVoltage)
            : base(
                id,
                joinerType,
                position,
                primaryConnector,
                secondaryConnector,
                ComponentModel.SHV,
                shape,
                typeName,
                wiringSystem,
                material,
                ratedCurrent,
                ratedVoltage)
        {
            // The checks run before any property is set, so a negative value throws with that
            // parameter's name and no object is produced. Zero is accepted.
            if (widthMm < 0d) throw new ArgumentOutOfRangeException(nameof(widthMm), "断面幅は0以上である必要があります。");
            if (heightMm < 0d) throw new ArgumentOutOfRangeException(nameof(heightMm), "断面高さは0以上である必要があります。");
            if (length1Mm < 0d) throw new ArgumentOutOfRangeException(nameof(length1Mm), "Length1は0以上である必要があります。");
            if (length2Mm < 0d) throw new ArgumentOutOfRangeException(nameof(length2Mm), "Length2は0以上である必要があります。");
            if (length3Mm < 0d) throw new ArgumentOutOfRangeException(nameof(length3Mm), "Length3は0以上である必要があります。");

            WidthMm = widthMm;
            HeightMm = heightMm;
            Length1Mm = length1Mm;
            Length2Mm = length2Mm;
            Length3Mm = length3Mm;
        }

        public ConnectorEntity GetOppositeConnector(int connectorIndex)
        {
            // Primary is checked first, so if both connectors share an index, that index returns
            // the secondary connector. An index matching neither connector throws.
            if (PrimaryConnector.Index == connectorIndex) return SecondaryConnector;
            if (SecondaryConnector.Index == connectorIndex) return PrimaryConnector;
            throw new ArgumentOutOfRangeException(nameof(connectorIndex), connectorIndex, "主コネクタまたは副コネクタのIndexを指定してください。");
        }

        public ShvRoutingJoinerEntity WithSwappedConnectors()
        {
            // For 二重継ぎ and 三重継ぎ the first two lengths trade places along with the connectors;
            // other joiner types keep their lengths. Example: lengths 100, 200, 50 on 二重継ぎ become
            // 200, 100, 50. Length3Mm never moves.
            var swap = JoinerType is JoinerTypeEnum.二重継ぎ || JoinerType is JoinerTypeEnum.三重継ぎ;

            // The copy goes back through the constructor, so the same non-negative checks apply to
            // it.
            return new ShvRoutingJoinerEntity(
                Id,
                JoinerType,
                Position,
                SecondaryConnector,
                PrimaryConnector,
                Shape,
                TypeName,
                WiringSystem,
                Material,
                RatedCurrent,
                WidthMm,
                HeightMm,
                swap ? Length2Mm : Length1Mm,
                swap ? Length1Mm : Length2Mm,
                Length3Mm,
                RatedVoltage);
        }
    }
}
