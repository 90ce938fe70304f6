/*
 * Holds one user record as a plain data class: scalar values for the user (ids, login and contact
 * strings, view flags, password and reset flags, audit stamps), then navigation members that tie
 * the user to other record types. The constructor gives each collection-typed member its own empty
 * HashSet, so a new instance can take related objects at once. The single-object links, such as
 * a_entity, a_printer, a_warehouse, a_user_group and a_user2 to a_user4, start as null. No method
 * checks or derives a value; other code sets and reads the state through public accessors. Several
 * members have the type a_user itself, so instances can form cycles.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_user
    {
        /// <summary>
        /// Starts each collection member as its own empty set, so callers can write
        /// user.a_order.Add(o) on a fresh instance without a null check. There are 429 assignments,
        /// one per collection member, and they do not depend on one another, so their order has no
        /// meaning and a new one can go anywhere in the block. Single-object members are not
        /// touched here and stay null until assigned. For example, new a_user().a_order.Count is 0,
        /// while new a_user().a_warehouse is null.
        /// </summary>
        public a_user()
        {
            // a_action and a_action1 are two separate HashSet instances. The same a_action object
            // can sit in both, and adding it to one does not put it in the other. Each member is
            // declared as ICollection, so Add returns void, and the set drops a duplicate
            // silently: adding one object twice leaves Count at 1 and raises no error.
            this.a_action = new HashSet<a_action>();
            this.a_action1 = new HashSet<a_action>();
            // Seven independent sets of a_adjustment, a_adjustment through a_adjustment6. The
            // numeric suffix is the only thing that tells them apart in this class. Renaming or
            // removing one changes the public surface that callers compile against. The same holds
            // for every suffixed family further down.
            this.a_adjustment = new HashSet<a_adjustment>();
            this.a_adjustment1 = new HashSet<a_adjustment>();
            this.a_adjustment2 = new HashSet<a_adjustment>();
            this.a_adjustment3 = new HashSet<a_adjustment>();
            this.a_adjustment4 = new HashSet<a_adjustment>();
            this.a_adjustment5 = new HashSet<a_adjustment>();
            this.a_adjustment6 = new HashSet<a_adjustment>();
            // a_adjustment_attachment has a single set with no numbered siblings, unlike the
            // adjustment and adjustment_serial families around it. A member added beside it needs
            // its own assignment here, or it starts as null.
            this.a_adjustment_attachment = new HashSet<a_adjustment_attachment>();
            this.a_adjustment_serial = new HashSet<a_adjustment_serial>();
            this.a_adjustment_serial1 = new HashSet<a_adjustment_serial>();
            this.a_adjustment_serial2 = new HashSet<a_adjustment_serial>();
            this.a_adjustment_serial3 = new HashSet<a_adjustment_serial>();
            this.a_adjustment_serial4 = new HashSet<a_adjustment_serial>();
            this.a_adjustment_serial5 = new HashSet<a_adjustment_serial>();
            this.a_adjustment_serial6 = new HashSet<a_adjustment_serial>();
            // The image sets hold a_adjustment_serial_image objects, a type distinct from
            // a_adjustment_serial, even though the names share a prefix. Check the declared
            // element type before moving objects from one family to another; the compiler rejects
            // a mismatched Add.
            this.a_adjustment_serial_image = new HashSet<a_adjustment_serial_image>();
            this.a_adjustment_serial_image1 = new HashSet<a_adjustment_serial_image>();
            this.a_adjustment_type = new HashSet<a_adjustment_type>();
            this.a_adjustment_type1 = new HashSet<a_adjustment_type>();
            this.a_adjustment_type2 = new HashSet<a_adjustment_type>();
            // a_api_queue is initialised like the rest, so a new user reports Count 0 here rather
            // than throwing. Enumeration order in a HashSet is not insertion order: adding entries
            // A, B and C may enumerate as C, A, B. Code that needs a sequence must sort
            // explicitly.
            this.a_api_queue = new HashSet<a_api_queue>();
            this.a_area = new HashSet<a_area>();
            this.a_area1 = new HashSet<a_area>();
            this.a_area2 = new HashSet<a_area>();
            this.a_area_group = new HashSet<a_area_group>();
            this.a_area_group1 = new HashSet<a_area_group>();
            this.a_area_group2 = new HashSet<a_area_group>();
            // a_assistant_conversation is a single set. Because it is a HashSet, membership tests
            // with Contains run in roughly constant time for types with a sound hash code, instead
            // of scanning the whole set.
            this.a_assistant_conversation = new HashSet<a_assistant_conversation>();
            this.a_bin = new HashSet<a_bin>();
            this.a_bin1 = new HashSet<a_bin>();
            this.a_bin2 = new HashSet<a_bin>();
            this.a_bin_type = new HashSet<a_bin_type>();
            this.a_bin_type1 = new HashSet<a_bin_type>();
            this.a_bin_type2 = new HashSet<a_bin_type>();
            // The a_bloom_status, a_company and a_condition families each get three sets with the
            // suffixes none, 1 and 2. That triple pattern recurs for many reference types below.
            // The constructor creates each set separately, so clearing one never empties its
            // siblings.
            this.a_bloom_status = new HashSet<a_bloom_status>();
            this.a_bloom_status1 = new HashSet<a_bloom_status>();
            this.a_bloom_status2 = new HashSet<a_bloom_status>();
            this.a_company = new HashSet<a_company>();
            this.a_company1 = new HashSet<a_company>();
            this.a_company2 = new HashSet<a_company>();
            this.a_condition = new HashSet<a_condition>();
            this.a_condition1 = new HashSet<a_condition>();
            this.a_condition2 = new HashSet<a_condition>();
            this.a_container = new HashSet<a_container>();
            this.a_container1 = new HashSet<a_container>();
            this.a_container2 = new HashSet<a_container>();
            // a_container_detail has one set, while a_container above has three. The count of sets
            // per type differs from family to family, so do not assume a fixed number when looping
            // over them by name.
            this.a_container_detail = new HashSet<a_container_detail>();
            this.a_country = new HashSet<a_country>();
            this.a_country1 = new HashSet<a_country>();
            this.a_country2 = new HashSet<a_country>();
            this.a_currency = new HashSet<a_currency>();
            this.a_currency1 = new HashSet<a_currency>();
            this.a_currency2 = new HashSet<a_currency>();
            this.a_custom_field_detail = new HashSet<a_custom_field_detail>();
            this.a_custom_field_detail1 = new HashSet<a_custom_field_detail>();
            this.a_custom_field_detail2 = new HashSet<a_custom_field_detail>();
            // Customer, customer group and customer special request each follow the three-set
            // pattern. Nothing in this class stops one customer object from being added to all
            // three sets at once.
            this.a_customer = new HashSet<a_customer>();
            this.a_customer1 = new HashSet<a_customer>();
            this.a_customer2 = new HashSet<a_customer>();
            this.a_customer_group = new HashSet<a_customer_group>();
            this.a_customer_group1 = new HashSet<a_customer_group>();
            this.a_customer_group2 = new HashSet<a_customer_group>();
            this.a_customer_special_request = new HashSet<a_customer_special_request>();
            this.a_customer_special_request1 = new HashSet<a_customer_special_request>();
            this.a_customer_special_request2 = new HashSet<a_customer_special_request>();
            // Eight sets of a_delivery_order, a_delivery_order through a_delivery_order7. A
            // freshly built user therefore allocates eight empty sets for this type alone, and
            // this constructor allocates 429 sets in all. Constructing 1,000 users in a loop
            // creates 429,000 empty HashSet objects before anything is added.
            this.a_delivery_order = new HashSet<a_delivery_order>();
            this.a_delivery_order1 = new HashSet<a_delivery_order>();
            this.a_delivery_order2 = new HashSet<a_delivery_order>();
            this.a_delivery_order3 = new HashSet<a_delivery_order>();
            this.a_delivery_order4 = new HashSet<a_delivery_order>();
            this.a_delivery_order5 = new HashSet<a_delivery_order>();
            this.a_delivery_order6 = new HashSet<a_delivery_order>();
            this.a_delivery_order7 = new HashSet<a_delivery_order>();
            this.a_delivery_order_detail = new HashSet<a_delivery_order_detail>();
            this.a_delivery_order_detail1 = new HashSet<a_delivery_order_detail>();
            // The delivery-order serial family has six sets, suffixes none through 5, and
            // a_delivery_order_vehicle below has one. The counts track nothing inside this class;
            // they just mirror the member list further down.
            this.a_delivery_order_serial = new HashSet<a_delivery_order_serial>();
            this.a_delivery_order_serial1 = new HashSet<a_delivery_order_serial>();
            this.a_delivery_order_serial2 = new HashSet<a_delivery_order_serial>();
            this.a_delivery_order_serial3 = new HashSet<a_delivery_order_serial>();
            this.a_delivery_order_serial4 = new HashSet<a_delivery_order_serial>();
            this.a_delivery_order_serial5 = new HashSet<a_delivery_order_serial>();
            this.a_delivery_order_vehicle = new HashSet<a_delivery_order_vehicle>();
            // Six discrepancy sets, then three detail sets, one log set and four serial sets. Each
            // is an independent empty HashSet on construction, with no shared backing storage.
            this.a_discrepancy = new HashSet<a_discrepancy>();
            this.a_discrepancy1 = new HashSet<a_discrepancy>();
            this.a_discrepancy2 = new HashSet<a_discrepancy>();
            this.a_discrepancy3 = new HashSet<a_discrepancy>();
            this.a_discrepancy4 = new HashSet<a_discrepancy>();
            this.a_discrepancy5 = new HashSet<a_discrepancy>();
            this.a_discrepancy_detail = new HashSet<a_discrepancy_detail>();
            this.a_discrepancy_detail1 = new HashSet<a_discrepancy_detail>();
            this.a_discrepancy_detail2 = new HashSet<a_discrepancy_detail>();
            this.a_discrepancy_log = new HashSet<a_discrepancy_log>();
            this.a_discrepancy_serial = new HashSet<a_discrepancy_serial>();
            this.a_discrepancy_serial1 = new HashSet<a_discrepancy_serial>();
            this.a_discrepancy_serial2 = new HashSet<a_discrepancy_serial>();
            this.a_discrepancy_serial3 = new HashSet<a_discrepancy_serial>();
            // Seven a_disposal sets and five a_disposal_serial sets. The numbering restarts with
            // each element type, so a_disposal3 and a_disposal_serial3 are unrelated members
            // despite the matching suffix.
            this.a_disposal = new HashSet<a_disposal>();
            this.a_disposal1 = new HashSet<a_disposal>();
            this.a_disposal2 = new HashSet<a_disposal>();
            this.a_disposal3 = new HashSet<a_disposal>();
            this.a_disposal4 = new HashSet<a_disposal>();
            this.a_disposal5 = new HashSet<a_disposal>();
            this.a_disposal6 = new HashSet<a_disposal>();
            this.a_disposal_serial = new HashSet<a_disposal_serial>();
            this.a_disposal_serial1 = new HashSet<a_disposal_serial>();
            this.a_disposal_serial2 = new HashSet<a_disposal_serial>();
            this.a_disposal_serial3 = new HashSet<a_disposal_serial>();
            this.a_disposal_serial4 = new HashSet<a_disposal_serial>();
            this.a_disposal_serial_image = new HashSet<a_disposal_serial_image>();
            this.a_disposal_serial_image1 = new HashSet<a_disposal_serial_image>();
            this.a_dispose_reason = new HashSet<a_dispose_reason>();
            this.a_dispose_reason1 = new HashSet<a_dispose_reason>();
            this.a_dispose_reason2 = new HashSet<a_dispose_reason>();
            // The entity sets begin at a_entity1 because the name a_entity belongs to a
            // single-object member of type a_entity, which this constructor leaves null. Code must
            // null-check user.a_entity but can call user.a_entity1.Count directly on a new
            // instance.
            this.a_entity1 = new HashSet<a_entity>();
            this.a_entity2 = new HashSet<a_entity>();
            this.a_entity3 = new HashSet<a_entity>();
            // Entity group and grower follow the three-set pattern. As elsewhere, each setter is
            // public, so later code can swap any of these sets for another collection object or
            // for null.
            this.a_entity_group = new HashSet<a_entity_group>();
            this.a_entity_group1 = new HashSet<a_entity_group>();
            this.a_entity_group2 = new HashSet<a_entity_group>();
            this.a_grower = new HashSet<a_grower>();
            this.a_grower1 = new HashSet<a_grower>();
            this.a_grower2 = new HashSet<a_grower>();
            this.a_invalid_scan = new HashSet<a_invalid_scan>();
            this.a_item_brand = new HashSet<a_item_brand>();
            this.a_item_brand1 = new HashSet<a_item_brand>();
            this.a_item_brand2 = new HashSet<a_item_brand>();
            this.a_item_color = new HashSet<a_item_color>();
            this.a_item_color1 = new HashSet<a_item_color>();
            this.a_item_color2 = new HashSet<a_item_color>();
            this.a_item_group = new HashSet<a_item_group>();
            this.a_item_group1 = new HashSet<a_item_group>();
            this.a_item_group2 = new HashSet<a_item_group>();
            this.a_item_info = new HashSet<a_item_info>();
            this.a_item_info1 = new HashSet<a_item_info>();
            this.a_item_info2 = new HashSet<a_item_info>();
            // a_item_info21 to a_item_info23 hold a_item_info2 objects, a different element type
            // from the one in a_item_info2, which is the third set of a_item_info. The names look
            // like one family, but user.a_item_info2.Add takes an a_item_info while
            // user.a_item_info21.Add takes an a_item_info2.
            this.a_item_info21 = new HashSet<a_item_info2>();
            this.a_item_info22 = new HashSet<a_item_info2>();
            this.a_item_info23 = new HashSet<a_item_info2>();
            this.a_item_master = new HashSet<a_item_master>();
            this.a_item_master1 = new HashSet<a_item_master>();
            this.a_item_master2 = new HashSet<a_item_master>();
            this.a_item_master_alt = new HashSet<a_item_master_alt>();
            this.a_item_master_alt1 = new HashSet<a_item_master_alt>();
            this.a_item_master_alt2 = new HashSet<a_item_master_alt>();
            this.a_item_master_bin = new HashSet<a_item_master_bin>();
            this.a_item_master_bin1 = new HashSet<a_item_master_bin>();
            this.a_item_master_bin2 = new HashSet<a_item_master_bin>();
            // a_item_master_history and a_item_tran below each have one set, while the surrounding
            // item families have three. They are initialised the same way and start empty.
            this.a_item_master_history = new HashSet<a_item_master_history>();
            this.a_item_serial = new HashSet<a_item_serial>();
            this.a_item_serial1 = new HashSet<a_item_serial>();
            this.a_item_serial2 = new HashSet<a_item_serial>();
            this.a_item_size = new HashSet<a_item_size>();
            this.a_item_size1 = new HashSet<a_item_size>();
            this.a_item_size2 = new HashSet<a_item_size>();
            this.a_item_sub_group = new HashSet<a_item_sub_group>();
            this.a_item_sub_group1 = new HashSet<a_item_sub_group>();
            this.a_item_sub_group2 = new HashSet<a_item_sub_group>();
            // Same naming overlap as the item info sets: a_item_sub_group2 is the third set of
            // a_item_sub_group, while a_item_sub_group21 to a_item_sub_group23 hold the distinct
            // type a_item_sub_group2.
            this.a_item_sub_group21 = new HashSet<a_item_sub_group2>();
            this.a_item_sub_group22 = new HashSet<a_item_sub_group2>();
            this.a_item_sub_group23 = new HashSet<a_item_sub_group2>();
            this.a_item_tran = new HashSet<a_item_tran>();
            this.a_item_uom = new HashSet<a_item_uom>();
            this.a_item_uom1 = new HashSet<a_item_uom>();
            this.a_item_uom2 = new HashSet<a_item_uom>();
            // Nine sets of a_loan, suffixes none through 8, then one loan-detail set and two
            // loan-serial sets. Each of the nine a_loan sets is a separate object, so a loan
            // counted in a_loan4 is not visible through a_loan.
            this.a_loan = new HashSet<a_loan>();
            this.a_loan1 = new HashSet<a_loan>();
            this.a_loan2 = new HashSet<a_loan>();
            this.a_loan3 = new HashSet<a_loan>();
            this.a_loan4 = new HashSet<a_loan>();
            this.a_loan5 = new HashSet<a_loan>();
            this.a_loan6 = new HashSet<a_loan>();
            this.a_loan7 = new HashSet<a_loan>();
            this.a_loan8 = new HashSet<a_loan>();
            this.a_loan_detail = new HashSet<a_loan_detail>();
            this.a_loan_serial = new HashSet<a_loan_serial>();
            this.a_loan_serial1 = new HashSet<a_loan_serial>();
            // a_local_pending_data is a single set. Like every collection here it starts empty,
            // not null, so Count is 0 on a new user.
            this.a_local_pending_data = new HashSet<a_local_pending_data>();
            // Six misc sets, five misc detail sets, three reason sets and five serial sets. Within
            // a family the suffix alone separates members; the constructor treats them all alike.
            this.a_misc = new HashSet<a_misc>();
            this.a_misc1 = new HashSet<a_misc>();
            this.a_misc2 = new HashSet<a_misc>();
            this.a_misc3 = new HashSet<a_misc>();
            this.a_misc4 = new HashSet<a_misc>();
            this.a_misc5 = new HashSet<a_misc>();
            this.a_misc_detail = new HashSet<a_misc_detail>();
            this.a_misc_detail1 = new HashSet<a_misc_detail>();
            this.a_misc_detail2 = new HashSet<a_misc_detail>();
            this.a_misc_detail3 = new HashSet<a_misc_detail>();
            this.a_misc_detail4 = new HashSet<a_misc_detail>();
            this.a_misc_reason = new HashSet<a_misc_reason>();
            this.a_misc_reason1 = new HashSet<a_misc_reason>();
            this.a_misc_reason2 = new HashSet<a_misc_reason>();
            this.a_misc_serial = new HashSet<a_misc_serial>();
            this.a_misc_serial1 = new HashSet<a_misc_serial>();
            this.a_misc_serial2 = new HashSet<a_misc_serial>();
            this.a_misc_serial3 = new HashSet<a_misc_serial>();
            this.a_misc_serial4 = new HashSet<a_misc_serial>();
            // Module sets use the three-set pattern, while the alt-name and alt-name-detail types
            // get one set each.
            this.a_module = new HashSet<a_module>();
            this.a_module1 = new HashSet<a_module>();
            this.a_module2 = new HashSet<a_module>();
            this.a_module_alt_name = new HashSet<a_module_alt_name>();
            this.a_module_alt_name_detail = new HashSet<a_module_alt_name_detail>();
            // Notification types vary from one set to four: cfg and cfg_dtl have two, message two,
            // recipient three, recipient_dtl four, recipient_group two, warehouse three and
            // warehouse_recipient two. Each gets its own empty HashSet.
            this.a_notification_cfg = new HashSet<a_notification_cfg>();
            this.a_notification_cfg1 = new HashSet<a_notification_cfg>();
            this.a_notification_cfg_dtl = new HashSet<a_notification_cfg_dtl>();
            this.a_notification_cfg_dtl1 = new HashSet<a_notification_cfg_dtl>();
            this.a_notification_message = new HashSet<a_notification_message>();
            this.a_notification_message1 = new HashSet<a_notification_message>();
            this.a_notification_recipient = new HashSet<a_notification_recipient>();
            this.a_notification_recipient1 = new HashSet<a_notification_recipient>();
            this.a_notification_recipient2 = new HashSet<a_notification_recipient>();
            this.a_notification_recipient_dtl = new HashSet<a_notification_recipient_dtl>();
            this.a_notification_recipient_dtl1 = new HashSet<a_notification_recipient_dtl>();
            this.a_notification_recipient_dtl2 = new HashSet<a_notification_recipient_dtl>();
            this.a_notification_recipient_dtl3 = new HashSet<a_notification_recipient_dtl>();
            this.a_notification_recipient_group = new HashSet<a_notification_recipient_group>();
            this.a_notification_recipient_group1 = new HashSet<a_notification_recipient_group>();
            this.a_notification_warehouse = new HashSet<a_notification_warehouse>();
            this.a_notification_warehouse1 = new HashSet<a_notification_warehouse>();
            this.a_notification_warehouse2 = new HashSet<a_notification_warehouse>();
            this.a_notification_warehouse_recipient = new HashSet<a_notification_warehouse_recipient>();
            this.a_notification_warehouse_recipient1 = new HashSet<a_notification_warehouse_recipient>();
            // a_oracle_posting and a_oracle_posting_dtl each have two sets. They are held only as
            // in-memory collections here; this class performs no posting or other side effect when
            // items are added.
            this.a_oracle_posting = new HashSet<a_oracle_posting>();
            this.a_oracle_posting1 = new HashSet<a_oracle_posting>();
            this.a_oracle_posting_dtl = new HashSet<a_oracle_posting_dtl>();
            this.a_oracle_posting_dtl1 = new HashSet<a_oracle_posting_dtl>();
            // Eleven sets of a_order, a_order through a_order10. The suffix reaches two digits, so
            // an ordinal text sort of member names puts a_order10 between a_order1 and a_order2,
            // not after a_order9.
            this.a_order = new HashSet<a_order>();
            this.a_order1 = new HashSet<a_order>();
            this.a_order2 = new HashSet<a_order>();
            this.a_order3 = new HashSet<a_order>();
            this.a_order4 = new HashSet<a_order>();
            this.a_order5 = new HashSet<a_order>();
            this.a_order6 = new HashSet<a_order>();
            this.a_order7 = new HashSet<a_order>();
            this.a_order8 = new HashSet<a_order>();
            this.a_order9 = new HashSet<a_order>();
            this.a_order10 = new HashSet<a_order>();
            // Five order detail sets follow, then packing with three sets and packing serial with
            // two. None of these sets is shared with the a_order sets above.
            this.a_order_detail = new HashSet<a_order_detail>();
            this.a_order_detail1 = new HashSet<a_order_detail>();
            this.a_order_detail2 = new HashSet<a_order_detail>();
            this.a_order_detail3 = new HashSet<a_order_detail>();
            this.a_order_detail4 = new HashSet<a_order_detail>();
            this.a_packing = new HashSet<a_packing>();
            this.a_packing1 = new HashSet<a_packing>();
            this.a_packing2 = new HashSet<a_packing>();
            this.a_packing_serial = new HashSet<a_packing_serial>();
            this.a_packing_serial1 = new HashSet<a_packing_serial>();
            // Pallet type and pest disease each have three sets, started empty so that counting or
            // enumerating them on a new user returns nothing rather than failing.
            this.a_pallet_type = new HashSet<a_pallet_type>();
            this.a_pallet_type1 = new HashSet<a_pallet_type>();
            this.a_pallet_type2 = new HashSet<a_pallet_type>();
            this.a_pest_disease = new HashSet<a_pest_disease>();
            this.a_pest_disease1 = new HashSet<a_pest_disease>();
            this.a_pest_disease2 = new HashSet<a_pest_disease>();
            // Nine a_picking sets, five picking detail sets and eight picking serial sets. Between
            // them these three types account for 22 of the 429 sets created here.
            this.a_picking = new HashSet<a_picking>();
            this.a_picking1 = new HashSet<a_picking>();
            this.a_picking2 = new HashSet<a_picking>();
            this.a_picking3 = new HashSet<a_picking>();
            this.a_picking4 = new HashSet<a_picking>();
            this.a_picking5 = new HashSet<a_picking>();
            this.a_picking6 = new HashSet<a_picking>();
            this.a_picking7 = new HashSet<a_picking>();
            this.a_picking8 = new HashSet<a_picking>();
            this.a_picking_detail = new HashSet<a_picking_detail>();
            this.a_picking_detail1 = new HashSet<a_picking_detail>();
            this.a_picking_detail2 = new HashSet<a_picking_detail>();
            this.a_picking_detail3 = new HashSet<a_picking_detail>();
            this.a_picking_detail4 = new HashSet<a_picking_detail>();
            this.a_picking_serial = new HashSet<a_picking_serial>();
            this.a_picking_serial1 = new HashSet<a_picking_serial>();
            this.a_picking_serial2 = new HashSet<a_picking_serial>();
            this.a_picking_serial3 = new HashSet<a_picking_serial>();
            this.a_picking_serial4 = new HashSet<a_picking_serial>();
            this.a_picking_serial5 = new HashSet<a_picking_serial>();
            this.a_picking_serial6 = new HashSet<a_picking_serial>();
            this.a_picking_serial7 = new HashSet<a_picking_serial>();
            // Price type keeps the three-set pattern. The printer sets that follow start at
            // a_printer1, since a_printer is a single-object member.
            this.a_price_type = new HashSet<a_price_type>();
            this.a_price_type1 = new HashSet<a_price_type>();
            this.a_price_type2 = new HashSet<a_price_type>();
            // a_printer1 to a_printer3 are sets of a_printer, while a_printer itself is one
            // nullable reference left unset here. On a new user, user.a_printer is null but
            // user.a_printer1.Count is 0.
            this.a_printer1 = new HashSet<a_printer>();
            this.a_printer2 = new HashSet<a_printer>();
            this.a_printer3 = new HashSet<a_printer>();
            // Printing queue has one set and printing template three. QC order has four, QC order
            // serial two, and QC reason and QC serial result three each.
            this.a_printing_queue = new HashSet<a_printing_queue>();
            this.a_printing_template = new HashSet<a_printing_template>();
            this.a_printing_template1 = new HashSet<a_printing_template>();
            this.a_printing_template2 = new HashSet<a_printing_template>();
            this.a_qc_order = new HashSet<a_qc_order>();
            this.a_qc_order1 = new HashSet<a_qc_order>();
            this.a_qc_order2 = new HashSet<a_qc_order>();
            this.a_qc_order3 = new HashSet<a_qc_order>();
            this.a_qc_order_serial = new HashSet<a_qc_order_serial>();
            this.a_qc_order_serial1 = new HashSet<a_qc_order_serial>();
            this.a_qc_reason = new HashSet<a_qc_reason>();
            this.a_qc_reason1 = new HashSet<a_qc_reason>();
            this.a_qc_reason2 = new HashSet<a_qc_reason>();
            this.a_qc_serial_result = new HashSet<a_qc_serial_result>();
            this.a_qc_serial_result1 = new HashSet<a_qc_serial_result>();
            this.a_qc_serial_result2 = new HashSet<a_qc_serial_result>();
            // Ten a_receiving sets, suffixes none through 9, then five detail sets and seven
            // serial sets. Together with orders and pickings these are the largest families in the
            // constructor.
            this.a_receiving = new HashSet<a_receiving>();
            this.a_receiving1 = new HashSet<a_receiving>();
            this.a_receiving2 = new HashSet<a_receiving>();
            this.a_receiving3 = new HashSet<a_receiving>();
            this.a_receiving4 = new HashSet<a_receiving>();
            this.a_receiving5 = new HashSet<a_receiving>();
            this.a_receiving6 = new HashSet<a_receiving>();
            this.a_receiving7 = new HashSet<a_receiving>();
            this.a_receiving8 = new HashSet<a_receiving>();
            this.a_receiving9 = new HashSet<a_receiving>();
            this.a_receiving_detail = new HashSet<a_receiving_detail>();
            this.a_receiving_detail1 = new HashSet<a_receiving_detail>();
            this.a_receiving_detail2 = new HashSet<a_receiving_detail>();
            this.a_receiving_detail3 = new HashSet<a_receiving_detail>();
            this.a_receiving_detail4 = new HashSet<a_receiving_detail>();
            this.a_receiving_serial = new HashSet<a_receiving_serial>();
            this.a_receiving_serial1 = new HashSet<a_receiving_serial>();
            this.a_receiving_serial2 = new HashSet<a_receiving_serial>();
            this.a_receiving_serial3 = new HashSet<a_receiving_serial>();
            this.a_receiving_serial4 = new HashSet<a_receiving_serial>();
            this.a_receiving_serial5 = new HashSet<a_receiving_serial>();
            this.a_receiving_serial6 = new HashSet<a_receiving_serial>();
            // Region and the RFID types each get three sets: raw, raw archive, reader, reader
            // config and station. They are created before any reader data is touched, so building
            // a user never depends on RFID objects existing.
            this.a_region = new HashSet<a_region>();
            this.a_region1 = new HashSet<a_region>();
            this.a_region2 = new HashSet<a_region>();
            this.a_rfid_raw = new HashSet<a_rfid_raw>();
            this.a_rfid_raw1 = new HashSet<a_rfid_raw>();
            this.a_rfid_raw2 = new HashSet<a_rfid_raw>();
            this.a_rfid_raw_archive = new HashSet<a_rfid_raw_archive>();
            this.a_rfid_raw_archive1 = new HashSet<a_rfid_raw_archive>();
            this.a_rfid_raw_archive2 = new HashSet<a_rfid_raw_archive>();
            this.a_rfid_reader = new HashSet<a_rfid_reader>();
            this.a_rfid_reader1 = new HashSet<a_rfid_reader>();
            this.a_rfid_reader2 = new HashSet<a_rfid_reader>();
            this.a_rfid_reader_cfg = new HashSet<a_rfid_reader_cfg>();
            this.a_rfid_reader_cfg1 = new HashSet<a_rfid_reader_cfg>();
            this.a_rfid_reader_cfg2 = new HashSet<a_rfid_reader_cfg>();
            this.a_rfid_station = new HashSet<a_rfid_station>();
            this.a_rfid_station1 = new HashSet<a_rfid_station>();
            this.a_rfid_station2 = new HashSet<a_rfid_station>();
            // Each of the three SKU map types gets one set.
            this.a_sku_barcode_map = new HashSet<a_sku_barcode_map>();
            this.a_sku_warehouse_map = new HashSet<a_sku_warehouse_map>();
            this.a_sku_zone_map = new HashSet<a_sku_zone_map>();
            // Stock count has three sets; its complete detail, entry and parameter types have one
            // each; vendor balance has two.
            this.a_stock_count = new HashSet<a_stock_count>();
            this.a_stock_count1 = new HashSet<a_stock_count>();
            this.a_stock_count2 = new HashSet<a_stock_count>();
            this.a_stock_count_complete_detail = new HashSet<a_stock_count_complete_detail>();
            this.a_stock_count_entry = new HashSet<a_stock_count_entry>();
            this.a_stock_count_parameter = new HashSet<a_stock_count_parameter>();
            this.a_stock_count_vendor_balance = new HashSet<a_stock_count_vendor_balance>();
            this.a_stock_count_vendor_balance1 = new HashSet<a_stock_count_vendor_balance>();
            // Sub history, sub type, sub warehouse and subscription follow the three-set pattern.
            // a_system_admin below breaks it with two sets.
            this.a_sub_history = new HashSet<a_sub_history>();
            this.a_sub_history1 = new HashSet<a_sub_history>();
            this.a_sub_history2 = new HashSet<a_sub_history>();
            this.a_sub_type = new HashSet<a_sub_type>();
            this.a_sub_type1 = new HashSet<a_sub_type>();
            this.a_sub_type2 = new HashSet<a_sub_type>();
            this.a_sub_warehouse = new HashSet<a_sub_warehouse>();
            this.a_sub_warehouse1 = new HashSet<a_sub_warehouse>();
            this.a_sub_warehouse2 = new HashSet<a_sub_warehouse>();
            this.a_subscription = new HashSet<a_subscription>();
            this.a_subscription1 = new HashSet<a_subscription>();
            this.a_subscription2 = new HashSet<a_subscription>();
            this.a_system_admin = new HashSet<a_system_admin>();
            this.a_system_admin1 = new HashSet<a_system_admin>();
            // Transfer type, unit cost and unit price use three sets each. Holding these sets has
            // no effect on the AllowUnitCostView and AllowUnitPriceView flags; the class links no
            // scalar to any collection.
            this.a_transfer_type = new HashSet<a_transfer_type>();
            this.a_transfer_type1 = new HashSet<a_transfer_type>();
            this.a_transfer_type2 = new HashSet<a_transfer_type>();
            this.a_unit_cost = new HashSet<a_unit_cost>();
            this.a_unit_cost1 = new HashSet<a_unit_cost>();
            this.a_unit_cost2 = new HashSet<a_unit_cost>();
            this.a_unit_price = new HashSet<a_unit_price>();
            this.a_unit_price1 = new HashSet<a_unit_price>();
            this.a_unit_price2 = new HashSet<a_unit_price>();
            // User action and user approval config have two sets each.
            this.a_user_action = new HashSet<a_user_action>();
            this.a_user_action1 = new HashSet<a_user_action>();
            this.a_user_approval_cfg = new HashSet<a_user_approval_cfg>();
            this.a_user_approval_cfg1 = new HashSet<a_user_approval_cfg>();
            // a_user1 and a_user11 are sets of a_user inside a_user. Creating one user allocates
            // these empty sets but creates no other user, so construction does not recurse and
            // always finishes after the 429 assignments.
            this.a_user1 = new HashSet<a_user>();
            this.a_user11 = new HashSet<a_user>();
            // a_user_ext, a_user_notification, a_user_session and a_user_token have one set each;
            // user group assign and user SKU map have two.
            this.a_user_ext = new HashSet<a_user_ext>();
            this.a_user_group_assign = new HashSet<a_user_group_assign>();
            this.a_user_group_assign1 = new HashSet<a_user_group_assign>();
            this.a_user_notification = new HashSet<a_user_notification>();
            this.a_user_session = new HashSet<a_user_session>();
            this.a_user_sku_map = new HashSet<a_user_sku_map>();
            this.a_user_sku_map1 = new HashSet<a_user_sku_map>();
            this.a_user_token = new HashSet<a_user_token>();
            // a_user12 is the third set of a_user and is assigned here, apart from a_user1 and
            // a_user11. Its position in the block has no effect; only its presence matters.
            this.a_user12 = new HashSet<a_user>();
            // User warehouse map has two sets. Vehicle, vendor and warehouse entity map follow
            // with three, three and two, and warehouse price type map has one.
            this.a_user_warehouse_map = new HashSet<a_user_warehouse_map>();
            this.a_user_warehouse_map1 = new HashSet<a_user_warehouse_map>();
            this.a_vehicle = new HashSet<a_vehicle>();
            this.a_vehicle1 = new HashSet<a_vehicle>();
            this.a_vehicle2 = new HashSet<a_vehicle>();
            this.a_vendor = new HashSet<a_vendor>();
            this.a_vendor1 = new HashSet<a_vendor>();
            this.a_vendor2 = new HashSet<a_vendor>();
            this.a_warehouse_entity_map = new HashSet<a_warehouse_entity_map>();
            this.a_warehouse_entity_map1 = new HashSet<a_warehouse_entity_map>();
            this.a_warehouse_price_type_map = new HashSet<a_warehouse_price_type_map>();
            // Write-off sets are assigned out of numeric order: a_write_off to a_write_off3 here,
            // a_write_off4 after the reasons and a_write_off5 after the serials. Since each
            // assignment stands alone, the final state is the same as if they were grouped.
            this.a_write_off = new HashSet<a_write_off>();
            this.a_write_off1 = new HashSet<a_write_off>();
            this.a_write_off2 = new HashSet<a_write_off>();
            this.a_write_off3 = new HashSet<a_write_off>();
            this.a_write_off_reason = new HashSet<a_write_off_reason>();
            this.a_write_off_reason1 = new HashSet<a_write_off_reason>();
            this.a_write_off_reason2 = new HashSet<a_write_off_reason>();
            // a_write_off4 belongs to the a_write_off family even though it sits after the reason
            // sets. It is a separate set, not an alias of any earlier one.
            this.a_write_off4 = new HashSet<a_write_off>();
            this.a_write_off_serial = new HashSet<a_write_off_serial>();
            this.a_write_off_serial1 = new HashSet<a_write_off_serial>();
            this.a_write_off_serial2 = new HashSet<a_write_off_serial>();
            // a_write_off5 completes the six a_write_off sets, suffixes none through 5.
            this.a_write_off5 = new HashSet<a_write_off>();
            this.a_zone = new HashSet<a_zone>();
            this.a_zone1 = new HashSet<a_zone>();
            this.a_zone2 = new HashSet<a_zone>();
            // Four wave picking sets, two detail allocation sets, three detail sets and one serial
            // set.
            this.a_wave_picking = new HashSet<a_wave_picking>();
            this.a_wave_picking1 = new HashSet<a_wave_picking>();
            this.a_wave_picking2 = new HashSet<a_wave_picking>();
            this.a_wave_picking3 = new HashSet<a_wave_picking>();
            this.a_wave_picking_detail_allocation = new HashSet<a_wave_picking_detail_allocation>();
            this.a_wave_picking_detail_allocation1 = new HashSet<a_wave_picking_detail_allocation>();
            this.a_wave_picking_detail = new HashSet<a_wave_picking_detail>();
            this.a_wave_picking_detail1 = new HashSet<a_wave_picking_detail>();
            this.a_wave_picking_detail2 = new HashSet<a_wave_picking_detail>();
            this.a_wave_picking_serial = new HashSet<a_wave_picking_serial>();
            // a_user_group1 to a_user_group3 start empty, while the single-object a_user_group
            // stays null. UserGroupId is a separate int that this constructor leaves at 0.
            this.a_user_group1 = new HashSet<a_user_group>();
            this.a_user_group2 = new HashSet<a_user_group>();
            this.a_user_group3 = new HashSet<a_user_group>();
            // The warehouse sets come last. As with user groups, the single a_warehouse reference
            // stays null and WarehouseId stays 0 until code sets them.
            this.a_warehouse1 = new HashSet<a_warehouse>();
            this.a_warehouse2 = new HashSet<a_warehouse>();
            this.a_warehouse3 = new HashSet<a_warehouse>();
        }
    
        /// <summary>
        /// An int, so a new instance holds 0, not null. Nothing in this class assigns it; code that
        /// uses 0 to mean "not yet stored" relies on that default.
        /// </summary>
        public int UserId { get; set; }
        /// <summary>
        /// A non-nullable int that starts at 0. It sits beside the a_entity reference, but this
        /// class does not keep the two in step: setting EntityId leaves a_entity unchanged and the
        /// reverse.
        /// </summary>
        public int EntityId { get; set; }
        /// <summary>
        /// A reference string whose default is null, not an empty string. The class checks no
        /// length, case or uniqueness, so two instances may hold equal values.
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// Stored as whatever string is assigned, with no transformation or check in this class;
        /// the default is null.
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// FirstName, LastName, MobileNo and Email are independent strings that default to null. No
        /// formatting or validation runs on assignment.
        /// </summary>
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MobileNo { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// A non-nullable int starting at 0, alongside the a_user_group reference. Changing one
        /// does not update the other here.
        /// </summary>
        public int UserGroupId { get; set; }
        /// <summary>
        /// Non-nullable, so unlike PrinterId it cannot express "none". A new instance holds 0 until
        /// set.
        /// </summary>
        public int WarehouseId { get; set; }
        /// <summary>
        /// Nullable int. On a new user, PrinterId.HasValue is false and
        /// PrinterId.GetValueOrDefault() is 0. After PrinterId = 5, HasValue is true and Value is
        /// 5; reading Value while HasValue is false throws InvalidOperationException.
        /// </summary>
        public Nullable<int> PrinterId { get; set; }
        /// <summary>
        /// Both view flags are plain bools that start false, so a new instance reports neither
        /// allowance until code sets it to true.
        /// </summary>
        public bool AllowUnitCostView { get; set; }
        public bool AllowUnitPriceView { get; set; }
        /// <summary>
        /// A string that defaults to null. This class does not parse or validate its contents.
        /// </summary>
        public string EpcTag { get; set; }
        /// <summary>
        /// TempPassword and TempPasswordUsed are independent. Assigning a new TempPassword does not
        /// reset TempPasswordUsed, which starts false and changes only when set directly.
        /// </summary>
        public string TempPassword { get; set; }
        public bool TempPasswordUsed { get; set; }
        /// <summary>
        /// Nullable bool with three states: null, true and false. if (user.IsSystem) does not
        /// compile; write user.IsSystem == true, which treats null as false, or
        /// GetValueOrDefault(). A new instance holds null.
        /// </summary>
        public Nullable<bool> IsSystem { get; set; }
        /// <summary>
        /// Starts false, so a user built with new a_user() is inactive until code sets IsActive =
        /// true.
        /// </summary>
        public bool IsActive { get; set; }
        /// <summary>
        /// CreatedBy is an int starting at 0, and CreatedDate is a DateTime starting at
        /// DateTime.MinValue, since neither is nullable. Code that needs real audit values must set
        /// both; the class stamps nothing itself.
        /// </summary>
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        /// <summary>
        /// UpdatedBy and UpdatedDate are nullable and independent: one may hold a value while the
        /// other is null. Both start without a value.
        /// </summary>
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        /// <summary>
        /// Deactivation stamps work like the update pair, both nullable and unset on a new user.
        /// IsActive is a separate bool and is not changed when these are assigned.
        /// </summary>
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        /// <summary>
        /// NeedReset starts false and LastResetDate starts null. Setting one leaves the other
        /// unchanged.
        /// </summary>
        public bool NeedReset { get; set; }
        public Nullable<System.DateTime> LastResetDate { get; set; }
        /// <summary>
        /// An int starting at 0 that accepts any value, negatives included; this class enforces no
        /// range.
        /// </summary>
        public int GlobalApprovalLevel { get; set; }
    
        /// <summary>
        /// Navigation members are virtual, so a derived type can override their get and set, and a
        /// read may run more than a field access. Setters are public: assigning null replaces the
        /// empty set from the constructor, and a later Add on that member throws
        /// NullReferenceException.
        /// </summary>
        public virtual ICollection<a_action> a_action { get; set; }
        public virtual ICollection<a_action> a_action1 { get; set; }
        public virtual ICollection<a_adjustment> a_adjustment { get; set; }
        public virtual ICollection<a_adjustment> a_adjustment1 { get; set; }
        public virtual ICollection<a_adjustment> a_adjustment2 { get; set; }
        public virtual ICollection<a_adjustment> a_adjustment3 { get; set; }
        public virtual ICollection<a_adjustment> a_adjustment4 { get; set; }
        public virtual ICollection<a_adjustment> a_adjustment5 { get; set; }
        public virtual ICollection<a_adjustment> a_adjustment6 { get; set; }
        public virtual ICollection<a_adjustment_attachment> a_adjustment_attachment { get; set; }
        public virtual ICollection<a_adjustment_serial> a_adjustment_serial { get; set; }
        public virtual ICollection<a_adjustment_serial> a_adjustment_serial1 { get; set; }
        public virtual ICollection<a_adjustment_serial> a_adjustment_serial2 { get; set; }
        public virtual ICollection<a_adjustment_serial> a_adjustment_serial3 { get; set; }
        public virtual ICollection<a_adjustment_serial> a_adjustment_serial4 { get; set; }
        public virtual ICollection<a_adjustment_serial> a_adjustment_serial5 { get; set; }
        public virtual ICollection<a_adjustment_serial> a_adjustment_serial6 { get; set; }
        public virtual ICollection<a_adjustment_serial_image> a_adjustment_serial_image { get; set; }
        public virtual ICollection<a_adjustment_serial_image> a_adjustment_serial_image1 { get; set; }
        public virtual ICollection<a_adjustment_type> a_adjustment_type { get; set; }
        public virtual ICollection<a_adjustment_type> a_adjustment_type1 { get; set; }
        public virtual ICollection<a_adjustment_type> a_adjustment_type2 { get; set; }
        public virtual ICollection<a_api_queue> a_api_queue { get; set; }
        public virtual ICollection<a_area> a_area { get; set; }
        public virtual ICollection<a_area> a_area1 { get; set; }
        public virtual ICollection<a_area> a_area2 { get; set; }
        public virtual ICollection<a_area_group> a_area_group { get; set; }
        public virtual ICollection<a_area_group> a_area_group1 { get; set; }
        public virtual ICollection<a_area_group> a_area_group2 { get; set; }
        public virtual ICollection<a_assistant_conversation> a_assistant_conversation { get; set; }
        public virtual ICollection<a_bin> a_bin { get; set; }
        public virtual ICollection<a_bin> a_bin1 { get; set; }
        public virtual ICollection<a_bin> a_bin2 { get; set; }
        public virtual ICollection<a_bin_type> a_bin_type { get; set; }
        public virtual ICollection<a_bin_type> a_bin_type1 { get; set; }
        public virtual ICollection<a_bin_type> a_bin_type2 { get; set; }
        public virtual ICollection<a_bloom_status> a_bloom_status { get; set; }
        public virtual ICollection<a_bloom_status> a_bloom_status1 { get; set; }
        public virtual ICollection<a_bloom_status> a_bloom_status2 { get; set; }
        public virtual ICollection<a_company> a_company { get; set; }
        public virtual ICollection<a_company> a_company1 { get; set; }
        public virtual ICollection<a_company> a_company2 { get; set; }
        public virtual ICollection<a_condition> a_condition { get; set; }
        public virtual ICollection<a_condition> a_condition1 { get; set; }
        public virtual ICollection<a_condition> a_condition2 { get; set; }
        public virtual ICollection<a_container> a_container { get; set; }
        public virtual ICollection<a_container> a_container1 { get; set; }
        public virtual ICollection<a_container> a_container2 { get; set; }
        public virtual ICollection<a_container_detail> a_container_detail { get; set; }
        public virtual ICollection<a_country> a_country { get; set; }
        public virtual ICollection<a_country> a_country1 { get; set; }
        public virtual ICollection<a_country> a_country2 { get; set; }
        public virtual ICollection<a_currency> a_currency { get; set; }
        public virtual ICollection<a_currency> a_currency1 { get; set; }
        public virtual ICollection<a_currency> a_currency2 { get; set; }
        public virtual ICollection<a_custom_field_detail> a_custom_field_detail { get; set; }
        public virtual ICollection<a_custom_field_detail> a_custom_field_detail1 { get; set; }
        public virtual ICollection<a_custom_field_detail> a_custom_field_detail2 { get; set; }
        public virtual ICollection<a_customer> a_customer { get; set; }
        public virtual ICollection<a_customer> a_customer1 { get; set; }
        public virtual ICollection<a_customer> a_customer2 { get; set; }
        public virtual ICollection<a_customer_group> a_customer_group { get; set; }
        public virtual ICollection<a_customer_group> a_customer_group1 { get; set; }
        public virtual ICollection<a_customer_group> a_customer_group2 { get; set; }
        public virtual ICollection<a_customer_special_request> a_customer_special_request { get; set; }
        public virtual ICollection<a_customer_special_request> a_customer_special_request1 { get; set; }
        public virtual ICollection<a_customer_special_request> a_customer_special_request2 { get; set; }
        /// <summary>
        /// These eight delivery-order members are the ones the constructor fills. Reassigning one,
        /// for example user.a_delivery_order3 = otherSet, makes the user share otherSet with
        /// whoever else holds it, so additions through either are seen by both.
        /// </summary>
        public virtual ICollection<a_delivery_order> a_delivery_order { get; set; }
        public virtual ICollection<a_delivery_order> a_delivery_order1 { get; set; }
        public virtual ICollection<a_delivery_order> a_delivery_order2 { get; set; }
        public virtual ICollection<a_delivery_order> a_delivery_order3 { get; set; }
        public virtual ICollection<a_delivery_order> a_delivery_order4 { get; set; }
        public virtual ICollection<a_delivery_order> a_delivery_order5 { get; set; }
        public virtual ICollection<a_delivery_order> a_delivery_order6 { get; set; }
        public virtual ICollection<a_delivery_order> a_delivery_order7 { get; set; }
        public virtual ICollection<a_delivery_order_detail> a_delivery_order_detail { get; set; }
        public virtual ICollection<a_delivery_order_detail> a_delivery_order_detail1 { get; set; }
        public virtual ICollection<a_delivery_order_serial> a_delivery_order_serial { get; set; }
        public virtual ICollection<a_delivery_order_serial> a_delivery_order_serial1 { get; set; }
        public virtual ICollection<a_delivery_order_serial> a_delivery_order_serial2 { get; set; }
        public virtual ICollection<a_delivery_order_serial> a_delivery_order_serial3 { get; set; }
        public virtual ICollection<a_delivery_order_serial> a_delivery_order_serial4 { get; set; }
        public virtual ICollection<a_delivery_order_serial> a_delivery_order_serial5 { get; set; }
        public virtual ICollection<a_delivery_order_vehicle> a_delivery_order_vehicle { get; set; }
        public virtual ICollection<a_discrepancy> a_discrepancy { get; set; }
        public virtual ICollection<a_discrepancy> a_discrepancy1 { get; set; }
        public virtual ICollection<a_discrepancy> a_discrepancy2 { get; set; }
        public virtual ICollection<a_discrepancy> a_discrepancy3 { get; set; }
        public virtual ICollection<a_discrepancy> a_discrepancy4 { get; set; }
        public virtual ICollection<a_discrepancy> a_discrepancy5 { get; set; }
        public virtual ICollection<a_discrepancy_detail> a_discrepancy_detail { get; set; }
        public virtual ICollection<a_discrepancy_detail> a_discrepancy_detail1 { get; set; }
        public virtual ICollection<a_discrepancy_detail> a_discrepancy_detail2 { get; set; }
        public virtual ICollection<a_discrepancy_log> a_discrepancy_log { get; set; }
        public virtual ICollection<a_discrepancy_serial> a_discrepancy_serial { get; set; }
        public virtual ICollection<a_discrepancy_serial> a_discrepancy_serial1 { get; set; }
        public virtual ICollection<a_discrepancy_serial> a_discrepancy_serial2 { get; set; }
        public virtual ICollection<a_discrepancy_serial> a_discrepancy_serial3 { get; set; }
        public virtual ICollection<a_disposal> a_disposal { get; set; }
        public virtual ICollection<a_disposal> a_disposal1 { get; set; }
        public virtual ICollection<a_disposal> a_disposal2 { get; set; }
        public virtual ICollection<a_disposal> a_disposal3 { get; set; }
        public virtual ICollection<a_disposal> a_disposal4 { get; set; }
        public virtual ICollection<a_disposal> a_disposal5 { get; set; }
        public virtual ICollection<a_disposal> a_disposal6 { get; set; }
        public virtual ICollection<a_disposal_serial> a_disposal_serial { get; set; }
        public virtual ICollection<a_disposal_serial> a_disposal_serial1 { get; set; }
        public virtual ICollection<a_disposal_serial> a_disposal_serial2 { get; set; }
        public virtual ICollection<a_disposal_serial> a_disposal_serial3 { get; set; }
        public virtual ICollection<a_disposal_serial> a_disposal_serial4 { get; set; }
        public virtual ICollection<a_disposal_serial_image> a_disposal_serial_image { get; set; }
        public virtual ICollection<a_disposal_serial_image> a_disposal_serial_image1 { get; set; }
        public virtual ICollection<a_dispose_reason> a_dispose_reason { get; set; }
        public virtual ICollection<a_dispose_reason> a_dispose_reason1 { get; set; }
        public virtual ICollection<a_dispose_reason> a_dispose_reason2 { get; set; }
        /// <summary>
        /// The only a_entity-typed member that is a single reference rather than a set. The
        /// constructor leaves it null, so user.a_entity.SomeMember on a new instance throws
        /// NullReferenceException.
        /// </summary>
        public virtual a_entity a_entity { get; set; }
        public virtual ICollection<a_entity> a_entity1 { get; set; }
        public virtual ICollection<a_entity> a_entity2 { get; set; }
        public virtual ICollection<a_entity> a_entity3 { get; set; }
        public virtual ICollection<a_entity_group> a_entity_group { get; set; }
        public virtual ICollection<a_entity_group> a_entity_group1 { get; set; }
        public virtual ICollection<a_entity_group> a_entity_group2 { get; set; }
        public virtual ICollection<a_grower> a_grower { get; set; }
        public virtual ICollection<a_grower> a_grower1 { get; set; }
        public virtual ICollection<a_grower> a_grower2 { get; set; }
        public virtual ICollection<a_invalid_scan> a_invalid_scan { get; set; }
        public virtual ICollection<a_item_brand> a_item_brand { get; set; }
        public virtual ICollection<a_item_brand> a_item_brand1 { get; set; }
        public virtual ICollection<a_item_brand> a_item_brand2 { get; set; }
        public virtual ICollection<a_item_color> a_item_color { get; set; }
        public virtual ICollection<a_item_color> a_item_color1 { get; set; }
        public virtual ICollection<a_item_color> a_item_color2 { get; set; }
        public virtual ICollection<a_item_group> a_item_group { get; set; }
        public virtual ICollection<a_item_group> a_item_group1 { get; set; }
        public virtual ICollection<a_item_group> a_item_group2 { get; set; }
        public virtual ICollection<a_item_info> a_item_info { get; set; }
        public virtual ICollection<a_item_info> a_item_info1 { get; set; }
        public virtual ICollection<a_item_info> a_item_info2 { get; set; }
        /// <summary>
        /// Element type a_item_info2, not a_item_info. The member a_item_info2 just above is a set
        /// of a_item_info, so the trailing digits in these names do not follow the type.
        /// </summary>
        public virtual ICollection<a_item_info2> a_item_info21 { get; set; }
        public virtual ICollection<a_item_info2> a_item_info22 { get; set; }
        public virtual ICollection<a_item_info2> a_item_info23 { get; set; }
        public virtual ICollection<a_item_master> a_item_master { get; set; }
        public virtual ICollection<a_item_master> a_item_master1 { get; set; }
        public virtual ICollection<a_item_master> a_item_master2 { get; set; }
        public virtual ICollection<a_item_master_alt> a_item_master_alt { get; set; }
        public virtual ICollection<a_item_master_alt> a_item_master_alt1 { get; set; }
        public virtual ICollection<a_item_master_alt> a_item_master_alt2 { get; set; }
        public virtual ICollection<a_item_master_bin> a_item_master_bin { get; set; }
        public virtual ICollection<a_item_master_bin> a_item_master_bin1 { get; set; }
        public virtual ICollection<a_item_master_bin> a_item_master_bin2 { get; set; }
        public virtual ICollection<a_item_master_history> a_item_master_history { get; set; }
        public virtual ICollection<a_item_serial> a_item_serial { get; set; }
        public virtual ICollection<a_item_serial> a_item_serial1 { get; set; }
        public virtual ICollection<a_item_serial> a_item_serial2 { get; set; }
        public virtual ICollection<a_item_size> a_item_size { get; set; }
        public virtual ICollection<a_item_size> a_item_size1 { get; set; }
        public virtual ICollection<a_item_size> a_item_size2 { get; set; }
        public virtual ICollection<a_item_sub_group> a_item_sub_group { get; set; }
        public virtual ICollection<a_item_sub_group> a_item_sub_group1 { get; set; }
        public virtual ICollection<a_item_sub_group> a_item_sub_group2 { get; set; }
        /// <summary>
        /// Same split as the item info members: a_item_sub_group21 to a_item_sub_group23 hold
        /// a_item_sub_group2 objects, while a_item_sub_group2 holds a_item_sub_group objects.
        /// </summary>
        public virtual ICollection<a_item_sub_group2> a_item_sub_group21 { get; set; }
        public virtual ICollection<a_item_sub_group2> a_item_sub_group22 { get; set; }
        public virtual ICollection<a_item_sub_group2> a_item_sub_group23 { get; set; }
        public virtual ICollection<a_item_tran> a_item_tran { get; set; }
        public virtual ICollection<a_item_uom> a_item_uom { get; set; }
        public virtual ICollection<a_item_uom> a_item_uom1 { get; set; }
        public virtual ICollection<a_item_uom> a_item_uom2 { get; set; }
        public virtual ICollection<a_loan> a_loan { get; set; }
        public virtual ICollection<a_loan> a_loan1 { get; set; }
        public virtual ICollection<a_loan> a_loan2 { get; set; }
        public virtual ICollection<a_loan> a_loan3 { get; set; }
        public virtual ICollection<a_loan> a_loan4 { get; set; }
        public virtual ICollection<a_loan> a_loan5 { get; set; }
        public virtual ICollection<a_loan> a_loan6 { get; set; }
        public virtual ICollection<a_loan> a_loan7 { get; set; }
        public virtual ICollection<a_loan> a_loan8 { get; set; }
        public virtual ICollection<a_loan_detail> a_loan_detail { get; set; }
        public virtual ICollection<a_loan_serial> a_loan_serial { get; set; }
        public virtual ICollection<a_loan_serial> a_loan_serial1 { get; set; }
        public virtual ICollection<a_local_pending_data> a_local_pending_data { get; set; }
        public virtual ICollection<a_misc> a_misc { get; set; }
        public virtual ICollection<a_misc> a_misc1 { get; set; }
        public virtual ICollection<a_misc> a_misc2 { get; set; }
        public virtual ICollection<a_misc> a_misc3 { get; set; }
        public virtual ICollection<a_misc> a_misc4 { get; set; }
        public virtual ICollection<a_misc> a_misc5 { get; set; }
        public virtual ICollection<a_misc_detail> a_misc_detail { get; set; }
        public virtual ICollection<a_misc_detail> a_misc_detail1 { get; set; }
        public virtual ICollection<a_misc_detail> a_misc_detail2 { get; set; }
        public virtual ICollection<a_misc_detail> a_misc_detail3 { get; set; }
        public virtual ICollection<a_misc_detail> a_misc_detail4 { get; set; }
        public virtual ICollection<a_misc_reason> a_misc_reason { get; set; }
        public virtual ICollection<a_misc_reason> a_misc_reason1 { get; set; }
        public virtual ICollection<a_misc_reason> a_misc_reason2 { get; set; }
        public virtual ICollection<a_misc_serial> a_misc_serial { get; set; }
        public virtual ICollection<a_misc_serial> a_misc_serial1 { get; set; }
        public virtual ICollection<a_misc_serial> a_misc_serial2 { get; set; }
        public virtual ICollection<a_misc_serial> a_misc_serial3 { get; set; }
        public virtual ICollection<a_misc_serial> a_misc_serial4 { get; set; }
        public virtual ICollection<a_module> a_module { get; set; }
        public virtual ICollection<a_module> a_module1 { get; set; }
        public virtual ICollection<a_module> a_module2 { get; set; }
        public virtual ICollection<a_module_alt_name> a_module_alt_name { get; set; }
        public virtual ICollection<a_module_alt_name_detail> a_module_alt_name_detail { get; set; }
        public virtual ICollection<a_notification_cfg> a_notification_cfg { get; set; }
        public virtual ICollection<a_notification_cfg> a_notification_cfg1 { get; set; }
        public virtual ICollection<a_notification_cfg_dtl> a_notification_cfg_dtl { get; set; }
        public virtual ICollection<a_notification_cfg_dtl> a_notification_cfg_dtl1 { get; set; }
        public virtual ICollection<a_notification_message> a_notification_message { get; set; }
        public virtual ICollection<a_notification_message> a_notification_message1 { get; set; }
        public virtual ICollection<a_notification_recipient> a_notification_recipient { get; set; }
        public virtual ICollection<a_notification_recipient> a_notification_recipient1 { get; set; }
        public virtual ICollection<a_notification_recipient> a_notification_recipient2 { get; set; }
        public virtual ICollection<a_notification_recipient_dtl> a_notification_recipient_dtl { get; set; }
        public virtual ICollection<a_notification_recipient_dtl> a_notification_recipient_dtl1 { get; set; }
        public virtual ICollection<a_notification_recipient_dtl> a_notification_recipient_dtl2 { get; set; }
        public virtual ICollection<a_notification_recipient_dtl> a_notification_recipient_dtl3 { get; set; }
        public virtual ICollection<a_notification_recipient_group> a_notification_recipient_group { get; set; }
        public virtual ICollection<a_notification_recipient_group> a_notification_recipient_group1 { get; set; }
        public virtual ICollection<a_notification_warehouse> a_notification_warehouse { get; set; }
        public virtual ICollection<a_notification_warehouse> a_notification_warehouse1 { get; set; }
        public virtual ICollection<a_notification_warehouse> a_notification_warehouse2 { get; set; }
        public virtual ICollection<a_notification_warehouse_recipient> a_notification_warehouse_recipient { get; set; }
        public virtual ICollection<a_notification_warehouse_recipient> a_notification_warehouse_recipient1 { get; set; }
        public virtual ICollection<a_oracle_posting> a_oracle_posting { get; set; }
        public virtual ICollection<a_oracle_posting> a_oracle_posting1 { get; set; }
        public virtual ICollection<a_oracle_posting_dtl> a_oracle_posting_dtl { get; set; }
        public virtual ICollection<a_oracle_posting_dtl> a_oracle_posting_dtl1 { get; set; }
        /// <summary>
        /// The eleven a_order members are declared in suffix order here, and the constructor
        /// creates them in the same order, though any order would give the same state.
        /// </summary>
        public virtual ICollection<a_order> a_order { get; set; }
        public virtual ICollection<a_order> a_order1 { get; set; }
        public virtual ICollection<a_order> a_order2 { get; set; }
        public virtual ICollection<a_order> a_order3 { get; set; }
        public virtual ICollection<a_order> a_order4 { get; set; }
        public virtual ICollection<a_order> a_order5 { get; set; }
        public virtual ICollection<a_order> a_order6 { get; set; }
        public virtual ICollection<a_order> a_order7 { get; set; }
        public virtual ICollection<a_order> a_order8 { get; set; }
        public virtual ICollection<a_order> a_order9 { get; set; }
        public virtual ICollection<a_order> a_order10 { get; set; }
        public virtual ICollection<a_order_detail> a_order_detail { get; set; }
        public virtual ICollection<a_order_detail> a_order_detail1 { get; set; }
        public virtual ICollection<a_order_detail> a_order_detail2 { get; set; }
        public virtual ICollection<a_order_detail> a_order_detail3 { get; set; }
        public virtual ICollection<a_order_detail> a_order_detail4 { get; set; }
        public virtual ICollection<a_packing> a_packing { get; set; }
        public virtual ICollection<a_packing> a_packing1 { get; set; }
        public virtual ICollection<a_packing> a_packing2 { get; set; }
        public virtual ICollection<a_packing_serial> a_packing_serial { get; set; }
        public virtual ICollection<a_packing_serial> a_packing_serial1 { get; set; }
        public virtual ICollection<a_pallet_type> a_pallet_type { get; set; }
        public virtual ICollection<a_pallet_type> a_pallet_type1 { get; set; }
        public virtual ICollection<a_pallet_type> a_pallet_type2 { get; set; }
        public virtual ICollection<a_pest_disease> a_pest_disease { get; set; }
        public virtual ICollection<a_pest_disease> a_pest_disease1 { get; set; }
        public virtual ICollection<a_pest_disease> a_pest_disease2 { get; set; }
        public virtual ICollection<a_picking> a_picking { get; set; }
        public virtual ICollection<a_picking> a_picking1 { get; set; }
        public virtual ICollection<a_picking> a_picking2 { get; set; }
        public virtual ICollection<a_picking> a_picking3 { get; set; }
        public virtual ICollection<a_picking> a_picking4 { get; set; }
        public virtual ICollection<a_picking> a_picking5 { get; set; }
        public virtual ICollection<a_picking> a_picking6 { get; set; }
        public virtual ICollection<a_picking> a_picking7 { get; set; }
        public virtual ICollection<a_picking> a_picking8 { get; set; }
        public virtual ICollection<a_picking_detail> a_picking_detail { get; set; }
        public virtual ICollection<a_picking_detail> a_picking_detail1 { get; set; }
        public virtual ICollection<a_picking_detail> a_picking_detail2 { get; set; }
        public virtual ICollection<a_picking_detail> a_picking_detail3 { get; set; }
        public virtual ICollection<a_picking_detail> a_picking_detail4 { get; set; }
        public virtual ICollection<a_picking_serial> a_picking_serial { get; set; }
        public virtual ICollection<a_picking_serial> a_picking_serial1 { get; set; }
        public virtual ICollection<a_picking_serial> a_picking_serial2 { get; set; }
        public virtual ICollection<a_picking_serial> a_picking_serial3 { get; set; }
        public virtual ICollection<a_picking_serial> a_picking_serial4 { get; set; }
        public virtual ICollection<a_picking_serial> a_picking_serial5 { get; set; }
        public virtual ICollection<a_picking_serial> a_picking_serial6 { get; set; }
        public virtual ICollection<a_picking_serial> a_picking_serial7 { get; set; }
        public virtual ICollection<a_price_type> a_price_type { get; set; }
        public virtual ICollection<a_price_type> a_price_type1 { get; set; }
        public virtual ICollection<a_price_type> a_price_type2 { get; set; }
        /// <summary>
        /// A single nullable reference to a_printer, next to three sets of the same type. Like
        /// PrinterId it may be absent, but the class ties neither value to the other.
        /// </summary>
        public virtual a_printer a_printer { get; set; }
        public virtual ICollection<a_printer> a_printer1 { get; set; }
        public virtual ICollection<a_printer> a_printer2 { get; set; }
        public virtual ICollection<a_printer> a_printer3 { get; set; }
        public virtual ICollection<a_printing_queue> a_printing_queue { get; set; }
        public virtual ICollection<a_printing_template> a_printing_template { get; set; }
        public virtual ICollection<a_printing_template> a_printing_template1 { get; set; }
        public virtual ICollection<a_printing_template> a_printing_template2 { get; set; }
        public virtual ICollection<a_qc_order> a_qc_order { get; set; }
        public virtual ICollection<a_qc_order> a_qc_order1 { get; set; }
        public virtual ICollection<a_qc_order> a_qc_order2 { get; set; }
        public virtual ICollection<a_qc_order> a_qc_order3 { get; set; }
        public virtual ICollection<a_qc_order_serial> a_qc_order_serial { get; set; }
        public virtual ICollection<a_qc_order_serial> a_qc_order_serial1 { get; set; }
        public virtual ICollection<a_qc_reason> a_qc_reason { get; set; }
        public virtual ICollection<a_qc_reason> a_qc_reason1 { get; set; }
        public virtual ICollection<a_qc_reason> a_qc_reason2 { get; set; }
        public virtual ICollection<a_qc_serial_result> a_qc_serial_result { get; set; }
        public virtual ICollection<a_qc_serial_result> a_qc_serial_result1 { get; set; }
        public virtual ICollection<a_qc_serial_result> a_qc_serial_result2 { get; set; }
        public virtual ICollection<a_receiving> a_receiving { get; set; }
        public virtual ICollection<a_receiving> a_receiving1 { get; set; }
        public virtual ICollection<a_receiving> a_receiving2 { get; set; }
        public virtual ICollection<a_receiving> a_receiving3 { get; set; }
        public virtual ICollection<a_receiving> a_receiving4 { get; set; }
        public virtual ICollection<a_receiving> a_receiving5 { get; set; }
        public virtual ICollection<a_receiving> a_receiving6 { get; set; }
        public virtual ICollection<a_receiving> a_receiving7 { get; set; }
        public virtual ICollection<a_receiving> a_receiving8 { get; set; }
        public virtual ICollection<a_receiving> a_receiving9 { get; set; }
        public virtual ICollection<a_receiving_detail> a_receiving_detail { get; set; }
        public virtual ICollection<a_receiving_detail> a_receiving_detail1 { get; set; }
        public virtual ICollection<a_receiving_detail> a_receiving_detail2 { get; set; }
        public virtual ICollection<a_receiving_detail> a_receiving_detail3 { get; set; }
        public virtual ICollection<a_receiving_detail> a_receiving_detail4 { get; set; }
        public virtual ICollection<a_receiving_serial> a_receiving_serial { get; set; }
        public virtual ICollection<a_receiving_serial> a_receiving_serial1 { get; set; }
        public virtual ICollection<a_receiving_serial> a_receiving_serial2 { get; set; }
        public virtual ICollection<a_receiving_serial> a_receiving_serial3 { get; set; }
        public virtual ICollection<a_receiving_serial> a_receiving_serial4 { get; set; }
        public virtual ICollection<a_receiving_serial> a_receiving_serial5 { get; set; }
        public virtual ICollection<a_receiving_serial> a_receiving_serial6 { get; set; }
        public virtual ICollection<a_region> a_region { get; set; }
        public virtual ICollection<a_region> a_region1 { get; set; }
        public virtual ICollection<a_region> a_region2 { get; set; }
        public virtual ICollection<a_rfid_raw> a_rfid_raw { get; set; }
        public virtual ICollection<a_rfid_raw> a_rfid_raw1 { get; set; }
        public virtual ICollection<a_rfid_raw> a_rfid_raw2 { get; set; }
        public virtual ICollection<a_rfid_raw_archive> a_rfid_raw_archive { get; set; }
        public virtual ICollection<a_rfid_raw_archive> a_rfid_raw_archive1 { get; set; }
        public virtual ICollection<a_rfid_raw_archive> a_rfid_raw_archive2 { get; set; }
        public virtual ICollection<a_rfid_reader> a_rfid_reader { get; set; }
        public virtual ICollection<a_rfid_reader> a_rfid_reader1 { get; set; }
        public virtual ICollection<a_rfid_reader> a_rfid_reader2 { get; set; }
        public virtual ICollection<a_rfid_reader_cfg> a_rfid_reader_cfg { get; set; }
        public virtual ICollection<a_rfid_reader_cfg> a_rfid_reader_cfg1 { get; set; }
        public virtual ICollection<a_rfid_reader_cfg> a_rfid_reader_cfg2 { get; set; }
        public virtual ICollection<a_rfid_station> a_rfid_station { get; set; }
        public virtual ICollection<a_rfid_station> a_rfid_station1 { get; set; }
        public virtual ICollection<a_rfid_station> a_rfid_station2 { get; set; }
        public virtual ICollection<a_sku_barcode_map> a_sku_barcode_map { get; set; }
        public virtual ICollection<a_sku_warehouse_map> a_sku_warehouse_map { get; set; }
        public virtual ICollection<a_sku_zone_map> a_sku_zone_map { get; set; }
        public virtual ICollection<a_stock_count> a_stock_count { get; set; }
        public virtual ICollection<a_stock_count> a_stock_count1 { get; set; }
        public virtual ICollection<a_stock_count> a_stock_count2 { get; set; }
        public virtual ICollection<a_stock_count_complete_detail> a_stock_count_complete_detail { get; set; }
        public virtual ICollection<a_stock_count_entry> a_stock_count_entry { get; set; }
        public virtual ICollection<a_stock_count_parameter> a_stock_count_parameter { get; set; }
        public virtual ICollection<a_stock_count_vendor_balance> a_stock_count_vendor_balance { get; set; }
        public virtual ICollection<a_stock_count_vendor_balance> a_stock_count_vendor_balance1 { get; set; }
        public virtual ICollection<a_sub_history> a_sub_history { get; set; }
        public virtual ICollection<a_sub_history> a_sub_history1 { get; set; }
        public virtual ICollection<a_sub_history> a_sub_history2 { get; set; }
        public virtual ICollection<a_sub_type> a_sub_type { get; set; }
        public virtual ICollection<a_sub_type> a_sub_type1 { get; set; }
        public virtual ICollection<a_sub_type> a_sub_type2 { get; set; }
        public virtual ICollection<a_sub_warehouse> a_sub_warehouse { get; set; }
        public virtual ICollection<a_sub_warehouse> a_sub_warehouse1 { get; set; }
        public virtual ICollection<a_sub_warehouse> a_sub_warehouse2 { get; set; }
        public virtual ICollection<a_subscription> a_subscription { get; set; }
        public virtual ICollection<a_subscription> a_subscription1 { get; set; }
        public virtual ICollection<a_subscription> a_subscription2 { get; set; }
        public virtual ICollection<a_system_admin> a_system_admin { get; set; }
        public virtual ICollection<a_system_admin> a_system_admin1 { get; set; }
        public virtual ICollection<a_transfer_type> a_transfer_type { get; set; }
        public virtual ICollection<a_transfer_type> a_transfer_type1 { get; set; }
        public virtual ICollection<a_transfer_type> a_transfer_type2 { get; set; }
        public virtual ICollection<a_unit_cost> a_unit_cost { get; set; }
        public virtual ICollection<a_unit_cost> a_unit_cost1 { get; set; }
        public virtual ICollection<a_unit_cost> a_unit_cost2 { get; set; }
        public virtual ICollection<a_unit_price> a_unit_price { get; set; }
        public virtual ICollection<a_unit_price> a_unit_price1 { get; set; }
        public virtual ICollection<a_unit_price> a_unit_price2 { get; set; }
        public virtual ICollection<a_user_action> a_user_action { get; set; }
        public virtual ICollection<a_user_action> a_user_action1 { get; set; }
        public virtual ICollection<a_user_approval_cfg> a_user_approval_cfg { get; set; }
        public virtual ICollection<a_user_approval_cfg> a_user_approval_cfg1 { get; set; }
        /// <summary>
        /// a_user1 is a set of users inside a user, so object graphs can loop: user A can list B in
        /// a_user1 while B points back to A through a_user2. Code that walks these members
        /// recursively must track visited objects or it will not end.
        /// </summary>
        public virtual ICollection<a_user> a_user1 { get; set; }
        /// <summary>
        /// a_user2, a_user3 and a_user4 are single a_user references that start null. A user may
        /// even point to itself through one of them; nothing here prevents it.
        /// </summary>
        public virtual a_user a_user2 { get; set; }
        public virtual ICollection<a_user> a_user11 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual ICollection<a_user_ext> a_user_ext { get; set; }
        public virtual ICollection<a_user_group_assign> a_user_group_assign { get; set; }
        public virtual ICollection<a_user_group_assign> a_user_group_assign1 { get; set; }
        public virtual ICollection<a_user_notification> a_user_notification { get; set; }
        public virtual ICollection<a_user_session> a_user_session { get; set; }
        public virtual ICollection<a_user_sku_map> a_user_sku_map { get; set; }
        public virtual ICollection<a_user_sku_map> a_user_sku_map1 { get; set; }
        public virtual ICollection<a_user_token> a_user_token { get; set; }
        /// <summary>
        /// a_user12 is the third set of a_user, declared apart from a_user1 and a_user11. It was
        /// filled by the constructor and starts empty.
        /// </summary>
        public virtual ICollection<a_user> a_user12 { get; set; }
        public virtual a_user a_user4 { get; set; }
        public virtual ICollection<a_user_warehouse_map> a_user_warehouse_map { get; set; }
        public virtual ICollection<a_user_warehouse_map> a_user_warehouse_map1 { get; set; }
        public virtual ICollection<a_vehicle> a_vehicle { get; set; }
        public virtual ICollection<a_vehicle> a_vehicle1 { get; set; }
        public virtual ICollection<a_vehicle> a_vehicle2 { get; set; }
        public virtual ICollection<a_vendor> a_vendor { get; set; }
        public virtual ICollection<a_vendor> a_vendor1 { get; set; }
        public virtual ICollection<a_vendor> a_vendor2 { get; set; }
        public virtual ICollection<a_warehouse_entity_map> a_warehouse_entity_map { get; set; }
        public virtual ICollection<a_warehouse_entity_map> a_warehouse_entity_map1 { get; set; }
        public virtual ICollection<a_warehouse_price_type_map> a_warehouse_price_type_map { get; set; }
        /// <summary>
        /// The write-off members are declared in the same scattered order as their assignments:
        /// reasons after a_write_off3, a_write_off4 after the reasons, serials and then
        /// a_write_off5.
        /// </summary>
        public virtual ICollection<a_write_off> a_write_off { get; set; }
        public virtual ICollection<a_write_off> a_write_off1 { get; set; }
        public virtual ICollection<a_write_off> a_write_off2 { get; set; }
        public virtual ICollection<a_write_off> a_write_off3 { get; set; }
        public virtual ICollection<a_write_off_reason> a_write_off_reason { get; set; }
        public virtual ICollection<a_write_off_reason> a_write_off_reason1 { get; set; }
        public virtual ICollection<a_write_off_reason> a_write_off_reason2 { get; set; }
        public virtual ICollection<a_write_off> a_write_off4 { get; set; }
        public virtual ICollection<a_write_off_serial> a_write_off_serial { get; set; }
        public virtual ICollection<a_write_off_serial> a_write_off_serial1 { get; set; }
        public virtual ICollection<a_write_off_serial> a_write_off_serial2 { get; set; }
        public virtual ICollection<a_write_off> a_write_off5 { get; set; }
        public virtual ICollection<a_zone> a_zone { get; set; }
        public virtual ICollection<a_zone> a_zone1 { get; set; }
        public virtual ICollection<a_zone> a_zone2 { get; set; }
        /// <summary>
        /// A single a_user_group reference that starts null, apart from the UserGroupId int and the
        /// group sets declared at the end. Setting it does not change UserGroupId here.
        /// </summary>
        public virtual a_user_group a_user_group { get; set; }
        /// <summary>
        /// A single a_warehouse reference that starts null. WarehouseId is a separate non-nullable
        /// int and is not updated when this changes.
        /// </summary>
        public virtual a_warehouse a_warehouse { get; set; }
        /// <summary>
        /// The wave picking members are all sets and were all initialised, so on a new user each
        /// reports Count 0.
        /// </summary>
        public virtual ICollection<a_wave_picking> a_wave_picking { get; set; }
        public virtual ICollection<a_wave_picking> a_wave_picking1 { get; set; }
        public virtual ICollection<a_wave_picking> a_wave_picking2 { get; set; }
        public virtual ICollection<a_wave_picking> a_wave_picking3 { get; set; }
        public virtual ICollection<a_wave_picking_detail_allocation> a_wave_picking_detail_allocation { get; set; }
        public virtual ICollection<a_wave_picking_detail_allocation> a_wave_picking_detail_allocation1 { get; set; }
        public virtual ICollection<a_wave_picking_detail> a_wave_picking_detail { get; set; }
        public virtual ICollection<a_wave_picking_detail> a_wave_picking_detail1 { get; set; }
        public virtual ICollection<a_wave_picking_detail> a_wave_picking_detail2 { get; set; }
        public virtual ICollection<a_wave_picking_serial> a_wave_picking_serial { get; set; }
        /// <summary>
        /// The user group sets declared after the single a_user_group. They start empty, and adding
        /// a group here does not assign a_user_group.
        /// </summary>
        public virtual ICollection<a_user_group> a_user_group1 { get; set; }
        public virtual ICollection<a_user_group> a_user_group2 { get; set; }
        public virtual ICollection<a_user_group> a_user_group3 { get; set; }
        /// <summary>
        /// The last members: three sets of a_warehouse, separate from the single a_warehouse
        /// reference. Each starts as its own empty HashSet.
        /// </summary>
        public virtual ICollection<a_warehouse> a_warehouse1 { get; set; }
        public virtual ICollection<a_warehouse> a_warehouse2 { get; set; }
        public virtual ICollection<a_warehouse> a_warehouse3 { get; set; }
    }
}
