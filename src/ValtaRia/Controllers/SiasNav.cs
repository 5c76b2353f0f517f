/*
 * Declares the payment-channel and point-of-sale transaction enums, each starting at None = 0.
 * PosTranType repeats ExpressPayment's channels from MLhuiller at 9, eight above their
 * ExpressPayment values, so converting between the two by number needs that offset.
 */
namespace ValtaRia.Controllers {


/* Bank */
public enum BankType {
	None,
	Cash,
	CheckPayment,
	Deposit,
	VISA,
	Mastercard,
	DebitCard,
	OnlinePayment,
	ExpressPayment
} /* BankType */



/* Express Payment */
public enum ExpressPayTo {
	None,
	Tuition,
	eWallet
} /* ExpressPayTo */

public enum ExpressPayment {
	None,
	MLhuiller,
	Cebuana,
	Palawan,
	LBC,
	WesternUnion,
	GCash,
	BankDeposit
} /* ExpressPayment */



/* Point of Sale */
public enum PosTranType {
	None,
	Request,
	StockIn,
	StockOut,
	StockAdj,
	Sales,
	EWalletLoad,
	EWalletCharge,
	EWalletAdj,
	MLhuiller,
	Cebuana,
	Palawan,
	LBC,
	WesternUnion,
	GCash,
	BankDeposit
} /* PosTranType */
}
