using System.CodeDom.Compiler;
using System.Diagnostics;
using App.Strings;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace TradeSystem.Services.Mexc.Proto;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class PrivateOrdersV3Api : IMessage<PrivateOrdersV3Api>, IMessage, IEquatable<PrivateOrdersV3Api>, IDeepCloneable<PrivateOrdersV3Api>, IBufferMessage
{
    private static readonly MessageParser<PrivateOrdersV3Api> _parser = new MessageParser<PrivateOrdersV3Api>(() => new PrivateOrdersV3Api());

    private UnknownFieldSet _unknownFields;
    private int _hasBits0;

    public const int IdFieldNumber = 1;
    public const int ClientIdFieldNumber = 2;
    public const int PriceFieldNumber = 3;
    public const int QuantityFieldNumber = 4;
    public const int AmountFieldNumber = 5;
    public const int AvgPriceFieldNumber = 6;
    public const int OrderTypeFieldNumber = 7;
    public const int TradeTypeFieldNumber = 8;
    public const int IsMakerFieldNumber = 9;
    public const int RemainAmountFieldNumber = 10;
    public const int RemainQuantityFieldNumber = 11;
    public const int LastDealQuantityFieldNumber = 12;
    public const int CumulativeQuantityFieldNumber = 13;
    public const int CumulativeAmountFieldNumber = 14;
    public const int StatusFieldNumber = 15;
    public const int CreateTimeFieldNumber = 16;
    public const int MarketFieldNumber = 17;
    public const int TriggerTypeFieldNumber = 18;
    public const int TriggerPriceFieldNumber = 19;
    public const int StateFieldNumber = 20;
    public const int OcoIdFieldNumber = 21;
    public const int RouteFactorFieldNumber = 22;
    public const int SymbolIdFieldNumber = 23;
    public const int MarketIdFieldNumber = 24;
    public const int MarketCurrencyIdFieldNumber = 25;
    public const int CurrencyIdFieldNumber = 26;

    private static readonly string LastDealQuantityDefaultValue = StringTable.GetString137();
    private static readonly string MarketDefaultValue = StringTable.GetString137();
    private static readonly int TriggerTypeDefaultValue = 0;
    private static readonly string TriggerPriceDefaultValue = StringTable.GetString137();
    private static readonly int StateDefaultValue = 0;
    private static readonly string OcoIdDefaultValue = StringTable.GetString137();
    private static readonly string RouteFactorDefaultValue = StringTable.GetString137();
    private static readonly string SymbolIdDefaultValue = StringTable.GetString137();
    private static readonly string MarketIdDefaultValue = StringTable.GetString137();
    private static readonly string MarketCurrencyIdDefaultValue = StringTable.GetString137();
    private static readonly string CurrencyIdDefaultValue = StringTable.GetString137();

    private string id_ = StringTable.GetString137();
    private string clientId_ = StringTable.GetString137();
    private string price_ = StringTable.GetString137();
    private string quantity_ = StringTable.GetString137();
    private string amount_ = StringTable.GetString137();
    private string avgPrice_ = StringTable.GetString137();
    private int orderType_;
    private int tradeType_;
    private bool isMaker_;
    private string remainAmount_ = StringTable.GetString137();
    private string remainQuantity_ = StringTable.GetString137();
    private string lastDealQuantity_;
    private string cumulativeQuantity_ = StringTable.GetString137();
    private string cumulativeAmount_ = StringTable.GetString137();
    private int status_;
    private long createTime_;
    private string market_;
    private int triggerType_;
    private string triggerPrice_;
    private int state_;
    private string ocoId_;
    private string routeFactor_;
    private string symbolId_;
    private string marketId_;
    private string marketCurrencyId_;
    private string currencyId_;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageParser<PrivateOrdersV3Api> Parser => _parser;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => MexcSpotReflection.Descriptor.MessageTypes[10];

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public PrivateOrdersV3Api()
    {
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public PrivateOrdersV3Api(PrivateOrdersV3Api other) : this()
    {
        _hasBits0 = other._hasBits0;
        id_ = other.id_;
        clientId_ = other.clientId_;
        price_ = other.price_;
        quantity_ = other.quantity_;
        amount_ = other.amount_;
        avgPrice_ = other.avgPrice_;
        orderType_ = other.orderType_;
        tradeType_ = other.tradeType_;
        isMaker_ = other.isMaker_;
        remainAmount_ = other.remainAmount_;
        remainQuantity_ = other.remainQuantity_;
        lastDealQuantity_ = other.lastDealQuantity_;
        cumulativeQuantity_ = other.cumulativeQuantity_;
        cumulativeAmount_ = other.cumulativeAmount_;
        status_ = other.status_;
        createTime_ = other.createTime_;
        market_ = other.market_;
        triggerType_ = other.triggerType_;
        triggerPrice_ = other.triggerPrice_;
        state_ = other.state_;
        ocoId_ = other.ocoId_;
        routeFactor_ = other.routeFactor_;
        symbolId_ = other.symbolId_;
        marketId_ = other.marketId_;
        marketCurrencyId_ = other.marketCurrencyId_;
        currencyId_ = other.currencyId_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public PrivateOrdersV3Api Clone() => new PrivateOrdersV3Api(this);

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string Id
    {
        get => id_;
        set => id_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string ClientId
    {
        get => clientId_;
        set => clientId_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string Price
    {
        get => price_;
        set => price_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string Quantity
    {
        get => quantity_;
        set => quantity_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string Amount
    {
        get => amount_;
        set => amount_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string AvgPrice
    {
        get => avgPrice_;
        set => avgPrice_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int OrderType
    {
        get => orderType_;
        set => orderType_ = value;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int TradeType
    {
        get => tradeType_;
        set => tradeType_ = value;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool IsMaker
    {
        get => isMaker_;
        set => isMaker_ = value;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string RemainAmount
    {
        get => remainAmount_;
        set => remainAmount_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string RemainQuantity
    {
        get => remainQuantity_;
        set => remainQuantity_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string LastDealQuantity
    {
        get => lastDealQuantity_ ?? LastDealQuantityDefaultValue;
        set => lastDealQuantity_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasLastDealQuantity => lastDealQuantity_ != null;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearLastDealQuantity()
    {
        lastDealQuantity_ = null;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string CumulativeQuantity
    {
        get => cumulativeQuantity_;
        set => cumulativeQuantity_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string CumulativeAmount
    {
        get => cumulativeAmount_;
        set => cumulativeAmount_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int Status
    {
        get => status_;
        set => status_ = value;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public long CreateTime
    {
        get => createTime_;
        set => createTime_ = value;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string Market
    {
        get => market_ ?? MarketDefaultValue;
        set => market_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasMarket => market_ != null;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearMarket()
    {
        market_ = null;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int TriggerType
    {
        get
        {
            if ((_hasBits0 & 1) != 0)
            {
                return triggerType_;
            }
            return TriggerTypeDefaultValue;
        }
        set
        {
            _hasBits0 |= 1;
            triggerType_ = value;
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasTriggerType => (_hasBits0 & 1) != 0;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearTriggerType()
    {
        _hasBits0 &= ~1;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string TriggerPrice
    {
        get => triggerPrice_ ?? TriggerPriceDefaultValue;
        set => triggerPrice_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasTriggerPrice => triggerPrice_ != null;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearTriggerPrice()
    {
        triggerPrice_ = null;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int State
    {
        get
        {
            if ((_hasBits0 & 2) != 0)
            {
                return state_;
            }
            return StateDefaultValue;
        }
        set
        {
            _hasBits0 |= 2;
            state_ = value;
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasState => (_hasBits0 & 2) != 0;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearState()
    {
        _hasBits0 &= ~2;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string OcoId
    {
        get => ocoId_ ?? OcoIdDefaultValue;
        set => ocoId_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasOcoId => ocoId_ != null;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearOcoId()
    {
        ocoId_ = null;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string RouteFactor
    {
        get => routeFactor_ ?? RouteFactorDefaultValue;
        set => routeFactor_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasRouteFactor => routeFactor_ != null;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearRouteFactor()
    {
        routeFactor_ = null;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string SymbolId
    {
        get => symbolId_ ?? SymbolIdDefaultValue;
        set => symbolId_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasSymbolId => symbolId_ != null;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearSymbolId()
    {
        symbolId_ = null;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string MarketId
    {
        get => marketId_ ?? MarketIdDefaultValue;
        set => marketId_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasMarketId => marketId_ != null;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearMarketId()
    {
        marketId_ = null;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string MarketCurrencyId
    {
        get => marketCurrencyId_ ?? MarketCurrencyIdDefaultValue;
        set => marketCurrencyId_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasMarketCurrencyId => marketCurrencyId_ != null;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearMarketCurrencyId()
    {
        marketCurrencyId_ = null;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string CurrencyId
    {
        get => currencyId_ ?? CurrencyIdDefaultValue;
        set => currencyId_ = ProtoPreconditions.CheckNotNull(value, StringTable.GetString138());
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasCurrencyId => currencyId_ != null;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearCurrencyId()
    {
        currencyId_ = null;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override bool Equals(object other)
    {
        return Equals(other as PrivateOrdersV3Api);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Equals(PrivateOrdersV3Api other)
    {
        if (ReferenceEquals(other, null))
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (Id != other.Id) return false;
        if (ClientId != other.ClientId) return false;
        if (Price != other.Price) return false;
        if (Quantity != other.Quantity) return false;
        if (Amount != other.Amount) return false;
        if (AvgPrice != other.AvgPrice) return false;
        if (OrderType != other.OrderType) return false;
        if (TradeType != other.TradeType) return false;
        if (IsMaker != other.IsMaker) return false;
        if (RemainAmount != other.RemainAmount) return false;
        if (RemainQuantity != other.RemainQuantity) return false;
        if (LastDealQuantity != other.LastDealQuantity) return false;
        if (CumulativeQuantity != other.CumulativeQuantity) return false;
        if (CumulativeAmount != other.CumulativeAmount) return false;
        if (Status != other.Status) return false;
        if (CreateTime != other.CreateTime) return false;
        if (Market != other.Market) return false;
        if (TriggerType != other.TriggerType) return false;
        if (TriggerPrice != other.TriggerPrice) return false;
        if (State != other.State) return false;
        if (OcoId != other.OcoId) return false;
        if (RouteFactor != other.RouteFactor) return false;
        if (SymbolId != other.SymbolId) return false;
        if (MarketId != other.MarketId) return false;
        if (MarketCurrencyId != other.MarketCurrencyId) return false;
        if (CurrencyId != other.CurrencyId) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        if (Id.Length != 0) hash ^= Id.GetHashCode();
        if (ClientId.Length != 0) hash ^= ClientId.GetHashCode();
        if (Price.Length != 0) hash ^= Price.GetHashCode();
        if (Quantity.Length != 0) hash ^= Quantity.GetHashCode();
        if (Amount.Length != 0) hash ^= Amount.GetHashCode();
        if (AvgPrice.Length != 0) hash ^= AvgPrice.GetHashCode();
        if (OrderType != 0) hash ^= OrderType.GetHashCode();
        if (TradeType != 0) hash ^= TradeType.GetHashCode();
        if (IsMaker) hash ^= IsMaker.GetHashCode();
        if (RemainAmount.Length != 0) hash ^= RemainAmount.GetHashCode();
        if (RemainQuantity.Length != 0) hash ^= RemainQuantity.GetHashCode();
        if (HasLastDealQuantity) hash ^= LastDealQuantity.GetHashCode();
        if (CumulativeQuantity.Length != 0) hash ^= CumulativeQuantity.GetHashCode();
        if (CumulativeAmount.Length != 0) hash ^= CumulativeAmount.GetHashCode();
        if (Status != 0) hash ^= Status.GetHashCode();
        if (CreateTime != 0L) hash ^= CreateTime.GetHashCode();
        if (HasMarket) hash ^= Market.GetHashCode();
        if (HasTriggerType) hash ^= TriggerType.GetHashCode();
        if (HasTriggerPrice) hash ^= TriggerPrice.GetHashCode();
        if (HasState) hash ^= State.GetHashCode();
        if (HasOcoId) hash ^= OcoId.GetHashCode();
        if (HasRouteFactor) hash ^= RouteFactor.GetHashCode();
        if (HasSymbolId) hash ^= SymbolId.GetHashCode();
        if (HasMarketId) hash ^= MarketId.GetHashCode();
        if (HasMarketCurrencyId) hash ^= MarketCurrencyId.GetHashCode();
        if (HasCurrencyId) hash ^= CurrencyId.GetHashCode();
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override string ToString()
    {
        return JsonFormatter.ToDiagnosticString(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (Id.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(Id);
        }
        if (ClientId.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(ClientId);
        }
        if (Price.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(Price);
        }
        if (Quantity.Length != 0)
        {
            output.WriteRawTag(34);
            output.WriteString(Quantity);
        }
        if (Amount.Length != 0)
        {
            output.WriteRawTag(42);
            output.WriteString(Amount);
        }
        if (AvgPrice.Length != 0)
        {
            output.WriteRawTag(50);
            output.WriteString(AvgPrice);
        }
        if (OrderType != 0)
        {
            output.WriteRawTag(56);
            output.WriteInt32(OrderType);
        }
        if (TradeType != 0)
        {
            output.WriteRawTag(64);
            output.WriteInt32(TradeType);
        }
        if (IsMaker)
        {
            output.WriteRawTag(72);
            output.WriteBool(IsMaker);
        }
        if (RemainAmount.Length != 0)
        {
            output.WriteRawTag(82);
            output.WriteString(RemainAmount);
        }
        if (RemainQuantity.Length != 0)
        {
            output.WriteRawTag(90);
            output.WriteString(RemainQuantity);
        }
        if (HasLastDealQuantity)
        {
            output.WriteRawTag(98);
            output.WriteString(LastDealQuantity);
        }
        if (CumulativeQuantity.Length != 0)
        {
            output.WriteRawTag(106);
            output.WriteString(CumulativeQuantity);
        }
        if (CumulativeAmount.Length != 0)
        {
            output.WriteRawTag(114);
            output.WriteString(CumulativeAmount);
        }
        if (Status != 0)
        {
            output.WriteRawTag(120);
            output.WriteInt32(Status);
        }
        if (CreateTime != 0L)
        {
            output.WriteRawTag(128, 1);
            output.WriteInt64(CreateTime);
        }
        if (HasMarket)
        {
            output.WriteRawTag(138, 1);
            output.WriteString(Market);
        }
        if (HasTriggerType)
        {
            output.WriteRawTag(144, 1);
            output.WriteInt32(TriggerType);
        }
        if (HasTriggerPrice)
        {
            output.WriteRawTag(154, 1);
            output.WriteString(TriggerPrice);
        }
        if (HasState)
        {
            output.WriteRawTag(160, 1);
            output.WriteInt32(State);
        }
        if (HasOcoId)
        {
            output.WriteRawTag(170, 1);
            output.WriteString(OcoId);
        }
        if (HasRouteFactor)
        {
            output.WriteRawTag(178, 1);
            output.WriteString(RouteFactor);
        }
        if (HasSymbolId)
        {
            output.WriteRawTag(186, 1);
            output.WriteString(SymbolId);
        }
        if (HasMarketId)
        {
            output.WriteRawTag(194, 1);
            output.WriteString(MarketId);
        }
        if (HasMarketCurrencyId)
        {
            output.WriteRawTag(202, 1);
            output.WriteString(MarketCurrencyId);
        }
        if (HasCurrencyId)
        {
            output.WriteRawTag(210, 1);
            output.WriteString(CurrencyId);
        }
        if (_unknownFields != null)
        {
            _unknownFields.WriteTo(ref output);
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        int size = 0;
        if (Id.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Id);
        if (ClientId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ClientId);
        if (Price.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Price);
        if (Quantity.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Quantity);
        if (Amount.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Amount);
        if (AvgPrice.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(AvgPrice);
        if (OrderType != 0) size += 1 + CodedOutputStream.ComputeInt32Size(OrderType);
        if (TradeType != 0) size += 1 + CodedOutputStream.ComputeInt32Size(TradeType);
        if (IsMaker) size += 1 + 1;
        if (RemainAmount.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(RemainAmount);
        if (RemainQuantity.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(RemainQuantity);
        if (HasLastDealQuantity) size += 1 + CodedOutputStream.ComputeStringSize(LastDealQuantity);
        if (CumulativeQuantity.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(CumulativeQuantity);
        if (CumulativeAmount.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(CumulativeAmount);
        if (Status != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Status);
        if (CreateTime != 0L) size += 2 + CodedOutputStream.ComputeInt64Size(CreateTime);
        if (HasMarket) size += 2 + CodedOutputStream.ComputeStringSize(Market);
        if (HasTriggerType) size += 2 + CodedOutputStream.ComputeInt32Size(TriggerType);
        if (HasTriggerPrice) size += 2 + CodedOutputStream.ComputeStringSize(TriggerPrice);
        if (HasState) size += 2 + CodedOutputStream.ComputeInt32Size(State);
        if (HasOcoId) size += 2 + CodedOutputStream.ComputeStringSize(OcoId);
        if (HasRouteFactor) size += 2 + CodedOutputStream.ComputeStringSize(RouteFactor);
        if (HasSymbolId) size += 2 + CodedOutputStream.ComputeStringSize(SymbolId);
        if (HasMarketId) size += 2 + CodedOutputStream.ComputeStringSize(MarketId);
        if (HasMarketCurrencyId) size += 2 + CodedOutputStream.ComputeStringSize(MarketCurrencyId);
        if (HasCurrencyId) size += 2 + CodedOutputStream.ComputeStringSize(CurrencyId);
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(PrivateOrdersV3Api other)
    {
        if (other == null)
        {
            return;
        }
        if (other.Id.Length != 0) Id = other.Id;
        if (other.ClientId.Length != 0) ClientId = other.ClientId;
        if (other.Price.Length != 0) Price = other.Price;
        if (other.Quantity.Length != 0) Quantity = other.Quantity;
        if (other.Amount.Length != 0) Amount = other.Amount;
        if (other.AvgPrice.Length != 0) AvgPrice = other.AvgPrice;
        if (other.OrderType != 0) OrderType = other.OrderType;
        if (other.TradeType != 0) TradeType = other.TradeType;
        if (other.IsMaker) IsMaker = other.IsMaker;
        if (other.RemainAmount.Length != 0) RemainAmount = other.RemainAmount;
        if (other.RemainQuantity.Length != 0) RemainQuantity = other.RemainQuantity;
        if (other.HasLastDealQuantity) LastDealQuantity = other.LastDealQuantity;
        if (other.CumulativeQuantity.Length != 0) CumulativeQuantity = other.CumulativeQuantity;
        if (other.CumulativeAmount.Length != 0) CumulativeAmount = other.CumulativeAmount;
        if (other.Status != 0) Status = other.Status;
        if (other.CreateTime != 0L) CreateTime = other.CreateTime;
        if (other.HasMarket) Market = other.Market;
        if (other.HasTriggerType) TriggerType = other.TriggerType;
        if (other.HasTriggerPrice) TriggerPrice = other.TriggerPrice;
        if (other.HasState) State = other.State;
        if (other.HasOcoId) OcoId = other.OcoId;
        if (other.HasRouteFactor) RouteFactor = other.RouteFactor;
        if (other.HasSymbolId) SymbolId = other.SymbolId;
        if (other.HasMarketId) MarketId = other.MarketId;
        if (other.HasMarketCurrencyId) MarketCurrencyId = other.MarketCurrencyId;
        if (other.HasCurrencyId) CurrencyId = other.CurrencyId;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 10:
                    Id = input.ReadString();
                    break;
                case 18:
                    ClientId = input.ReadString();
                    break;
                case 26:
                    Price = input.ReadString();
                    break;
                case 34:
                    Quantity = input.ReadString();
                    break;
                case 42:
                    Amount = input.ReadString();
                    break;
                case 50:
                    AvgPrice = input.ReadString();
                    break;
                case 56:
                    OrderType = input.ReadInt32();
                    break;
                case 64:
                    TradeType = input.ReadInt32();
                    break;
                case 72:
                    IsMaker = input.ReadBool();
                    break;
                case 82:
                    RemainAmount = input.ReadString();
                    break;
                case 90:
                    RemainQuantity = input.ReadString();
                    break;
                case 98:
                    LastDealQuantity = input.ReadString();
                    break;
                case 106:
                    CumulativeQuantity = input.ReadString();
                    break;
                case 114:
                    CumulativeAmount = input.ReadString();
                    break;
                case 120:
                    Status = input.ReadInt32();
                    break;
                case 128:
                    CreateTime = input.ReadInt64();
                    break;
                case 138:
                    Market = input.ReadString();
                    break;
                case 144:
                    TriggerType = input.ReadInt32();
                    break;
                case 154:
                    TriggerPrice = input.ReadString();
                    break;
                case 160:
                    State = input.ReadInt32();
                    break;
                case 170:
                    OcoId = input.ReadString();
                    break;
                case 178:
                    RouteFactor = input.ReadString();
                    break;
                case 186:
                    SymbolId = input.ReadString();
                    break;
                case 194:
                    MarketId = input.ReadString();
                    break;
                case 202:
                    MarketCurrencyId = input.ReadString();
                    break;
                case 210:
                    CurrencyId = input.ReadString();
                    break;
            }
        }
    }
}
