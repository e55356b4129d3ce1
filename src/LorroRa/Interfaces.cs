/*
 * Defines the neutral account model that the copying logic works with, free of NinjaTrader types.
 * ICuenta covers account status, order creation and control, positions, profit and loss, and
 * instrument size data, and it raises order and execution events. IOrden is the read-only view of
 * one order. IProveedorCuentas supplies the set of accounts, and IControl is the set of commands
 * the view can send to the replicator.
 */
using System;
using System.Collections.Generic;

namespace LorroRa
{
    /// <summary>Modo de copia: por órdenes o por ejecuciones.</summary>
    public enum Modo { Ordenes, Ejecuciones }

    /// <summary>Qué hacer cuando una cuenta no cuadra: corregir, aplanar o solo avisar.</summary>
    public enum Ajuste { Corregir, Aplanar, Avisar }

    /// <summary>
    /// These three enums mirror the platform's order actions, order types and times in force one to
    /// one, so CuentaNT can convert in both directions without losing a case.
    /// </summary>
    public enum AccionOrden { Buy, BuyToCover, Sell, SellShort }
    public enum TipoOrden   { Market, Limit, StopMarket, StopLimit, MIT }
    public enum Tif         { Day, Gtc, Ioc, Opg, Gtd }

    /// <summary>
    /// One value per platform order state plus Unknown. CuentaNT.Estado reports PendingSubmit as
    /// Accepted, so that platform state has no value of its own here.
    /// </summary>
    public enum EstadoOrden
    {
        Initialized, Submitted, Accepted, Working, TriggerPending,
        ChangePending, ChangeSubmitted, CancelPending, CancelSubmitted,
        PartFilled, Filled, Cancelled, Rejected, Unknown
    }

    public enum EstadoSeg
    {
        Igual, Corrigiendo, FueraLimite, EnPausa, Bloqueada,
        Esperando, Diferencia, Error, Cierre, Operando
    }

    /// <summary>Modelo neutro de cuenta, sin clases de NinjaTrader. Los eventos suben
    /// como EvOrden y EvEjec.</summary>
    public interface ICuenta
    {
        string Nombre { get; }
        string Proveedor { get; }
        string Conexion { get; }
        bool Conectada { get; }

        /// <summary>Crea una orden sin enviarla todavía</summary>
        IOrden CrearOrden(string instrumento, AccionOrden accion, TipoOrden tipo, Tif tif,
                          int cantidad, double limite, double stop, string oco, string nombre, DateTime gtd);
        void Enviar(IOrden o);

        /// <summary>Cambia cantidad, límite y stop de una orden.</summary>
        void Cambiar(IOrden o, int cantidad, double limite, double stop);
        void Cancelar(IOrden o);

        /// <summary>
        /// Quantities are signed: positive for long, negative for short. Flat instruments are left
        /// out.
        /// </summary>
        List<PosInfo> Posiciones();

        /// <summary>Órdenes que la cuenta real tiene vivas en este momento.</summary>
        List<IOrden> OrdenesVivas();

        double Realizado { get; }
        double NoRealizado { get; }

        /// <summary>Tamaño del paso y valor del punto del instrumento, para traducir
        /// puntos a la moneda de la cuenta. 0 si no se puede leer.</summary>
        double Tick(string instrumento);
        double ValorPunto(string instrumento);

        /// <summary>
        /// In CuentaNT the platform events are subscribed only while at least one handler is
        /// attached to either event.
        /// </summary>
        event Action<ICuenta, EvOrden> OrdenActualizada;
        event Action<ICuenta, EvEjec>  Ejecutada;
    }

    /// <summary>Una orden de la cuenta real.</summary>
    public interface IOrden
    {
        string Id { get; }
        string Nombre { get; }
        string Instrumento { get; }
        AccionOrden Accion { get; }
        TipoOrden Tipo { get; }
        Tif Tif { get; }
        DateTime Gtd { get; }
        string Oco { get; }
        int Cantidad { get; }
        int Llenado { get; }
        double Limite { get; }
        double Stop { get; }
        double PrecioMedio { get; }
        EstadoOrden Estado { get; }
    }

    /// <summary>Fuente de las cuentas disponibles</summary>
    public interface IProveedorCuentas
    {
        List<ICuenta> Todas();
    }

    /// <summary>Lo que la vista puede pedirle al replicador.</summary>
    public interface IControl
    {
        Foto Fotografia();
        void PonerModo(Modo m);
        void PonerPausa(bool p);
        void AplanarTodas();
        string PonerLider(string nombre);
        string Pausar(string cuenta);
        string Reanudar(string cuenta);
        string PonerTam(string cuenta, string texto);
        string PonerLimite(string cuenta, string texto);
        string PonerCierre(string hora, bool activo);
        void PonerAjuste(Ajuste a);
    }
}
