/*
 * Turns raw machine values from the API, such as order, payment, shipping, carrier, discount,
 * ledger and webhook-topic codes, into Turkish display labels through one fixed in-code table.
 * Lookups trim the input and ignore letter case. A value not in the table comes back trimmed but
 * otherwise unchanged, and null or blank input shows as a dash. A separate check tells whether a
 * value is in the table at all.
 */
using System;
using System.Collections.Generic;

namespace ShopierPanel
{
    /// <summary>
    /// Etiketlerin TEK yeri.
    ///
    /// API bize makine değeri verir: <c>paid</c>, <c>fulfilled</c>, <c>creditCard</c>,
    /// <c>yurtici</c>, <c>standard</c>. Kullanıcı bunların Türkçe karşılığını ister.
    ///
    /// Burada bir çeviri DOSYASI yok; sözlük kodun içinde.
    /// </summary>
    public static class Etiketler
    {
        // Ham değer → Türkçe. Sözlük sabit; büyük/küçük harf duyarsız aranıyor
        // (ör. "PAID" ile "paid" aynı kabul edilir).
        private static readonly Dictionary<string, string> Tablo =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Siparişin kargo durumu
            { "fulfilled",        "Kargolandı"    },
            { "unfulfilled",      "Kargolanmadı"  },

            // Ödeme durumu / yöntemi
            { "paid",             "Ödendi"        },
            { "unpaid",           "Ödenmedi"      },
            { "creditCard",       "Kredi kartı"   },
            { "debitCard",        "Banka kartı"   },

            // Gönderim durumu
            { "shipped",          "Gönderildi"    },
            { "notShipped",       "Gönderilmedi"  },
            { "standard",         "Standart"      },
            { "contracted",       "Anlaşmalı"     },
            { "firstShipment",    "İlk gönderi"   },
            { "secondShipment",   "İkinci gönderi" },
            { "returnShipment",   "İade gönderisi" },

            // Kargo firması
            { "yurtici",          "Yurtiçi Kargo" },
            { "mng",              "MNG Kargo"     },
            { "ptt",              "PTT Kargo"     },
            { "aras",             "Aras Kargo"    },
            { "surat",            "Sürat Kargo"   },
            { "ups",              "UPS"           },
            { "fedex",            "FedEx"         },
            { "dhl",              "DHL"           },
            { "tnt",              "TNT"           },
            { "pts",              "PTS"           },
            { "aramex",           "Aramex"        },
            { "interGlobal",      "InterGlobal"   },
            { "other",            "Diğer"         },

            // Ürün / stok
            { "physical",         "Fiziksel"      },
            { "digital",          "Dijital"       },
            { "inStock",          "Stokta"        },
            { "outOfStock",       "Stok yok"      },

            // İade
            { "sellerPays",       "Satıcı öder"   },
            { "buyerPays",        "Alıcı öder"    },
            { "full",             "Tam iade"      },
            { "partial",          "Kısmi iade"    },
            { "none",             "İade yok"      },

            // Ödeme olayı (event) sonucu
            { "pending",          "Bekliyor"      },
            { "failed",           "Başarısız"     },
            { "succeeded",        "Tamamlandı"    },

            // İndirim
            { "amount",           "Tutar"         },
            { "percent",          "Yüzde"         },
            { "quantity",         "Adet"          },
            { "discountCode",     "İndirim kodu"  },
            { "automaticDiscount","Otomatik indirim" },
            { "all",              "Tüm ürünler"   },
            { "selectedProducts", "Seçili ürünler" },
            { "selectedCategories", "Seçili kategoriler" },

            // Kayıt tipi (ödeme geçmişi)
            { "charge",           "Tahsilat"      },
            { "adjustment",       "Düzeltme"      },
            { "serviceFee",       "Komisyon"      },
            { "shippingFee",      "Kargo ücreti"  },
            { "vat",              "KDV"           },
            { "wht",              "Stopaj"        },

            // Kim → kim
            { "buyer",            "Alıcı"         },
            { "seller",           "Satıcı"        },
            { "personal",         "Bireysel"      },
            { "business",         "Kurumsal"      },

            // Ölçü birimi (kargo ağırlığı)
            { "deci",             "desi"          },
            { "gram",             "gram"          },
            { "kilogram",         "kilogram"      },

            // Webhook konusu
            { "order.created",          "Sipariş oluştu"   },
            { "order.fulfilled",        "Sipariş kargolandı" },
            { "order.addressUpdated",   "Sipariş adresi güncellendi" },
            { "product.created",        "Ürün oluştu"      },
            { "product.updated",        "Ürün güncellendi" },
            { "refund.requested",       "İade talep edildi" },
        };

        /// <summary>Değeri çevir. Tabloda yoksa ham değeri (kırpılmış) döner.</summary>
        public static string Coz(string hamDeger)
        {
            // Null, empty and whitespace-only input all show as "-", so a grid cell is never
            // blank; Taniniyor returns false for the same inputs.
            if (string.IsNullOrWhiteSpace(hamDeger))
                return "-";

            // Trimming before the lookup lets padded values match, so " paid " finds the "paid"
            // entry.
            string deger = hamDeger.Trim();
            string turkce;
            // The table compares keys with OrdinalIgnoreCase, so "PAID " trims to "PAID" and
            // yields "Ödendi". An unknown value such as " xyz " returns "xyz", never null, so
            // callers can bind the result directly.
            return Tablo.TryGetValue(deger, out turkce) ? turkce : deger;
        }

        /// <summary>Nesne alan aşırı yük.</summary>
        public static string Coz(object hamDeger)
        {
            // DBNull.Value is treated like null, so values read straight from a data row show "-"
            // instead of an empty string.
            if (hamDeger == null || hamDeger == DBNull.Value)
                return "-";
            // Any other object goes through Convert.ToString and then the string overload. A
            // number such as 5 becomes "5", which is not in the table, so "5" is returned.
            return Coz(Convert.ToString(hamDeger));
        }

        /// <summary>Sözlükte var mı?</summary>
        public static bool Taniniyor(string hamDeger)
        {
            // Blank input counts as unknown here, even though Coz shows it as "-".
            if (string.IsNullOrWhiteSpace(hamDeger)) return false;
            // This uses the same trim and case-insensitive rule as Coz, so it is true exactly when
            // Coz returns a table label rather than the raw value.
            return Tablo.ContainsKey(hamDeger.Trim());
        }
    }
}
